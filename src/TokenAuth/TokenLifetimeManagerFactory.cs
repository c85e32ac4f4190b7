/*
 * Builds token lifetime managers from a shared provider factory, clock and logger.
 */
using Microsoft.Skype.CallingApps.Logging;

namespace Microsoft.Skype.CallingApps.ServiceClients.TokenAuth
{
    public class TokenLifetimeManagerFactory<TTokenProviderConfiguration> : ITokenLifetimeManagerFactory<TTokenProviderConfiguration> where TTokenProviderConfiguration : ITokenProviderConfiguration<TTokenProviderConfiguration>
    {
        private readonly ITokenProviderFactory<TTokenProviderConfiguration> tokenProviderFactory;
        private readonly IClock clock;
        private readonly ILogger logger;

        public TokenLifetimeManagerFactory(ITokenProviderFactory<TTokenProviderConfiguration> tokenProviderFactory, IClock clock, ILogger logger)
        {
            this.tokenProviderFactory = tokenProviderFactory;
            this.clock = clock;
            this.logger = logger;
        }

        public ITokenLifetimeManager<TTokenProviderConfiguration> CreateTokenLifetimeManager(string tenant = null)
        {
            // Each call creates a separate manager, with its own cache and lock, around a new
            // provider for the given tenant. Callers must keep the returned instance to reuse its
            // token. The tenant is passed through unchanged, null included.
            return new TokenLifetimeManager<TTokenProviderConfiguration>(this.tokenProviderFactory.CreateTokenProvider(tenant), this.clock, this.logger);
        }
    }
}
