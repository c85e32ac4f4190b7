using System;

namespace Microsoft.Skype.CallingApps.ServiceClients.PushService
{
    /// <summary>
    /// Push service settings; Enabled switches sending on or off.
    /// </summary>
    public interface IPushServiceConfiguration
    {
        /// <summary>
        /// URI for push service
        /// </summary>
        Uri ServiceUri { get; }

        /// <summary>
        /// If true push service is enabled.
        /// </summary>
        bool Enabled { get; }
    }
}
