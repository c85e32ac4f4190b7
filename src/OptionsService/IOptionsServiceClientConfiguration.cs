/*
 * Options service client settings: the service endpoint and a service name.
 */
using System;

namespace Microsoft.Skype.CallingApps.ServiceClients.OptionsService
{
    public interface IOptionsServiceClientConfiguration
    {
        Uri OptionsServiceEndpoint { get; }

        string ServiceName { get; }
    }
}
