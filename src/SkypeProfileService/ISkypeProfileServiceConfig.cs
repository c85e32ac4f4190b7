namespace Microsoft.Skype.CallingApps.ServiceClients.SkypeProfileService
{
    using System;

    /// <summary>
    /// Configures the Skype Profile Service client
    /// </summary>
    public interface ISkypeProfileServiceConfig
    {
        /// <summary>
        /// Gets the root uri of the Skype Profile Service.
        /// </summary>
        Uri SkypeProfileServiceUri { get; }

        /// <summary>
        /// Gets the identity of the bot.
        /// </summary>
        string CallerIdentity { get; }
    }
}
