namespace Microsoft.Skype.CallingApps.ServiceClients.SkypeConsumerAvatar
{
    using System;

    /// <summary>
    /// Configures the Skype Consumer Avatar client
    /// </summary>
    public interface ISkypeConsumerAvatarConfig
    {
        /// <summary>
        /// Gets the uri of the Avatar image service.
        /// </summary>
        Uri AvatarImageServiceUri { get; }

        /// <summary>
        /// Gets the identity of the bot.
        /// </summary>
        string CallerIdentity { get; }
    }
}
