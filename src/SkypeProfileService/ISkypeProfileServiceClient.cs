namespace Microsoft.Skype.CallingApps.ServiceClients.SkypeProfileService
{
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Skype profile service client
    /// </summary>
    public interface ISkypeProfileServiceClient
    {
        /// <summary>
        /// Gets the display name of a user from the Skype profile service.
        /// </summary>
        /// <param name="identity">The identity of the user.</param>
        /// <param name="cancellationToken">The cancellationToken</param>
        Task<string> GetDisplayName(string identity, CancellationToken cancellationToken);
    }
}
