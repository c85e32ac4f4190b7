namespace Microsoft.Skype.CallingApps.ServiceClients.TeamsMiddleTier
{
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Client for retrieving Teams User Profile information
    /// </summary>
    public interface ITeamsMiddleTierClient
    {
        /// <summary>
        /// Calls the Teams MiddleTier User Profile endpoint asynchronously
        /// </summary>
        /// <param name="identity">Identity of the user</param>
        /// <param name="displayName">Existing Display Name of the user</param>
        /// <param name="accessToken">Teams MiddleTier access token</param>
        /// <param name="photoSize">Image size to request from the service</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Photo of the user</returns>
        Task<byte[]> GetUserAvatarBytes(string identity, string displayName, string accessToken, PhotoSize photoSize, CancellationToken cancellationToken);
    }
}
