/*
 * Token manager for a single default tenant that hands Get and health checks to one lifetime
 * manager.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Skype.CallingApps.ServiceClients.TokenAuth
{
    public class TokenManager<TTokenProviderConfiguration> : ITokenManager<TTokenProviderConfiguration> where TTokenProviderConfiguration : ITokenProviderConfiguration<TTokenProviderConfiguration>
    {
        private ITokenLifetimeManager<TTokenProviderConfiguration> tokenLifetimeManager;

        public TokenManager(ITokenLifetimeManagerFactory<TTokenProviderConfiguration> tokenLifetimeManagerFactory)
        {
            // Created once with no tenant, so every Get on this instance shares that manager's
            // cached token and its refresh lock.
            this.tokenLifetimeManager = tokenLifetimeManagerFactory.CreateTokenLifetimeManager();
        }

        public async Task<Token> Get(CancellationToken cancellationToken = default)
        {
            return await this.tokenLifetimeManager.Get(cancellationToken);
        }

        public async Task EnsureHealthy(CancellationToken cancellationToken = default)
        {
            await this.tokenLifetimeManager.EnsureHealthy(cancellationToken);
        }
    }
}
