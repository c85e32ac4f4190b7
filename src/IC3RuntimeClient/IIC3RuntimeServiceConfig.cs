/*
 * Configuration giving the endpoint URI of the runtime service.
 */
using System;

namespace Microsoft.Skype.CallingApps.ServiceClients.IC3RuntimeClient
{
    public interface IIC3RuntimeServiceConfig
    {
        Uri ServiceUri { get; }
    }
}
