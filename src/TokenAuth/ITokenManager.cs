using System.Threading.Tasks;
using System.Threading;
using Microsoft.Skype.CallingApps.ServiceClients.Healthcheck;

namespace Microsoft.Skype.CallingApps.ServiceClients.TokenAuth
{
    /// <summary>
    /// Interface for a token manager.
    /// </summary>
    public interface ITokenManager
    {
        /// <summary>
        /// Retrieves the token asynchronously
        /// </summary>
        /// <param name="cancellationToken">Cancellation Token.</param>
        /// <returns>Created or newest access tokens.</returns>
        Task<Token> Get(CancellationToken cancellationToken = default(CancellationToken));
    }

    /// <summary>
    /// Interface for a token manager bound to one token provider configuration.
    /// </summary>
    /// <typeparam name="TTokenProviderConfiguration">Type of configurations for the token manager.</typeparam>
    public interface ITokenManager<TTokenProviderConfiguration> : ITokenManager, IHealthCheckable
    {
    }

    /// <summary>
    /// Interface for a token manager that manages multiple tenants.
    /// </summary>
    /// <typeparam name="TTokenProviderConfiguration">Type of configurations for a multi-tenant token manager.</typeparam>
    public interface ITokenManagerWithTenant<TTokenProviderConfiguration>
        : ITokenManager, ITokenManager<TTokenProviderConfiguration>
    {
        /// <summary>
        /// Retrieves token asynchronously for given tenant.
        /// </summary>
        /// <param name="tenant">Name of the tenant.</param>
        /// <param name="cancellationToken">Cancellation Token.</param>
        /// <returns>Created or newest access tokens.</returns>
        Task<Token> GetByTenant(string tenant, CancellationToken cancellationToken = default(CancellationToken));
    }
}
