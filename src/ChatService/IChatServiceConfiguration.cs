/*
 * Settings for a chat service client: partner name, service URI, a health check URI template, and
 * a flag to bypass MSA authentication.
 */
using System;

namespace Microsoft.Skype.CallingApps.ServiceClients.ChatService
{
    public interface IChatServiceConfiguration
    {
        string PartnerName { get; }

        Uri ServiceUri { get; }

        string CheckHealthUriTemplate { get; }

        bool BypassMsaAuthentication { get; }
    }
}
