/*
 * Hands out tokens per tenant. It keeps one lifetime manager for requests without a tenant and a
 * bounded cache of managers keyed by tenant. Tenants are queued in the order their managers were
 * created. Once the queue outgrows cacheSize, the oldest entry is dropped, however recently it was
 * used.
 */
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Skype.CallingApps.ServiceClients.TokenAuth
{
    public class TokenManagerWithCache<TTokenProviderConfiguration> : ITokenManagerWithTenant<TTokenProviderConfiguration> where TTokenProviderConfiguration : ITokenProviderConfiguration<TTokenProviderConfiguration>
    {
        private readonly ITokenLifetimeManagerFactory<TTokenProviderConfiguration> tokenLifetimeManagerFactory;
        private readonly int cacheSize;
        private readonly ITokenLifetimeManager<TTokenProviderConfiguration> commonTokenManager;
        private readonly ConcurrentDictionary<string, ITokenLifetimeManager<TTokenProviderConfiguration>> tokenManagerCache = new ConcurrentDictionary<string, ITokenLifetimeManager<TTokenProviderConfiguration>>();
        private readonly ConcurrentQueue<string> tenantCacheOrders = new ConcurrentQueue<string>();

        public TokenManagerWithCache(ITokenLifetimeManagerFactory<TTokenProviderConfiguration> tokenLifetimeManagerFactory, int cacheSize)
        {
            this.tokenLifetimeManagerFactory = tokenLifetimeManagerFactory;
            this.cacheSize = cacheSize;
            this.commonTokenManager = tokenLifetimeManagerFactory.CreateTokenLifetimeManager();
        }

        public Task<Token> Get(CancellationToken cancellationToken = default) => this.GetByTenant(null, cancellationToken);

        public async Task<Token> GetByTenant(string tenant, CancellationToken cancellationToken = default)
        {
            // A null or empty tenant uses the shared common manager, which is never cached or
            // evicted.
            var tokenLifetimeManager = string.IsNullOrEmpty(tenant) ? this.commonTokenManager : this.tokenManagerCache.GetOrAdd(tenant, _ =>
            {
                this.tenantCacheOrders.Enqueue(tenant);
                return this.tokenLifetimeManagerFactory.CreateTokenLifetimeManager(tenant);
            });

            // Eviction runs after the lookup, so this call still uses its manager even if that
            // tenant is the one removed. With cacheSize 2, tenants A, B and C leave B and C
            // cached, and a later A builds a fresh manager with no token.
            if (this.tenantCacheOrders.Count > cacheSize)
            {
                if (this.tenantCacheOrders.TryDequeue(out var tenantToDelete))
                {
                    this.tokenManagerCache.TryRemove(tenantToDelete, out _);
                }
            }

            return await tokenLifetimeManager.Get(cancellationToken);
        }

        public async Task EnsureHealthy(CancellationToken cancellationToken = default)
        {
            await this.commonTokenManager.EnsureHealthy(cancellationToken);
            // Checks run one after another, common first, and the first failure stops the rest.
            foreach (var tenantToTokenManager in this.tokenManagerCache)
            {
                await tenantToTokenManager.Value.EnsureHealthy(cancellationToken);
            }
        }
    }
}
