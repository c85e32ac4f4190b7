namespace Microsoft.Skype.CallingApps.ServiceClients.SkypeConsumerAvatar
{
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// A client for retrieve a skype consumer's avatar
    /// </summary>
    public interface ISkypeConsumerAvatarClient
    {
        /// <summary>
        /// Calls the skype consumer avatar service asynchronously
        /// </summary>
        /// <param name="identity">Identity of the consumer</param>
        /// <param name="photoSize">Image size to request from the service</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Photo of the user</returns>
        Task<byte[]> GetUserAvatarBytes(string identity, PhotoSize photoSize, CancellationToken cancellationToken);
    }
}
