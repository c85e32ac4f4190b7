namespace Microsoft.Skype.CallingApps.ServiceClients.TokenAuth
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    /// <summary>
    /// Token provider interface to be implemented by wrapper token providers.
    /// </summary>
    public interface ITokenProvider<TTokenProviderConfiguration>
        where TTokenProviderConfiguration : ITokenProviderConfiguration<TTokenProviderConfiguration>
    {
        /// <summary>
        /// Request a new token asynchronously.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        Task<Tuple<Token, DateTime>> RequestNewToken(CancellationToken cancellationToken = default(CancellationToken));
    }
}
