namespace Microsoft.Skype.CallingApps.ServiceClients.SkypeToken
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.Skype.CallingApps.ServiceClients.TokenAuth;

    /// <summary>
    /// The Skype authentication SDK is used obtain tokens from Skype tenants to make requests for services such as ASM events and user profile information.
    /// </summary>
    public interface ISkypeTokenProvider
    {
        /// <summary>
        /// Request a new token asynchronously.
        /// </summary>
        /// <param name="skypeId">The skypeid.</param>
        /// <param name="password">The password.</param>
        /// <param name="scopes">The scopes.</param>
        /// <param name="cancellationToken">The cancellationToken</param>
        Task<Tuple<Token, DateTime>> RequestNewToken(string skypeId, string password, string scopes, CancellationToken cancellationToken = default(CancellationToken));
    }
}
