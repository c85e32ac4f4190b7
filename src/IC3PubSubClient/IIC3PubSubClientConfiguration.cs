/*
 * Pub-sub client settings: an enabled flag, partner name and service URI.
 */
using System;

namespace Microsoft.Skype.CallingApps.ServiceClients.IC3PubSubClient
{
    public interface IIC3PubSubClientConfiguration
    {
        bool Enabled { get; }

        string PartnerName { get; }

        Uri ServiceUri { get; }
    }
}
