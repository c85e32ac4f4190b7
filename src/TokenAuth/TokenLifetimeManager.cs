/*
 * Caches one token with its issue time and asks the provider for a new one only when none is held
 * or the held one is within a minute of expiry. A single-slot semaphore serializes Get, so
 * concurrent callers share one refresh and then read the stored token. A health check is just a
 * Get.
 */
using System;
using System.Threading;
using Microsoft.Skype.CallingApps.ServiceClients.Healthcheck;
using System.Threading.Tasks;
using Microsoft.Skype.CallingApps.Logging;

namespace Microsoft.Skype.CallingApps.ServiceClients.TokenAuth
{
    public class TokenLifetimeManager<TTokenProviderConfiguration> : ITokenLifetimeManager<TTokenProviderConfiguration>, IHealthCheckable where TTokenProviderConfiguration : ITokenProviderConfiguration<TTokenProviderConfiguration>
    {
        private (Token Token, DateTime IssuedAt) tokenPair;
        private readonly ITokenProvider<TTokenProviderConfiguration> tokenProvider;
        private readonly IClock clock;
        internal readonly TimeSpan ExpirationBuffer = TimeSpan.FromMinutes(1);
        private readonly SemaphoreSlim semaphoreSlim = new SemaphoreSlim(1);
        private readonly ILogger logger;

        public TokenLifetimeManager(ITokenProvider<TTokenProviderConfiguration> tokenProvider, IClock clock, ILogger logger)
        {
            this.tokenProvider = tokenProvider ?? throw new ArgumentNullException(nameof(tokenProvider));
            this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task<Token> Get(CancellationToken cancellationToken = default)
        {
            // The wait happens before try, so a cancelled wait throws without releasing a slot it
            // never took.
            await semaphoreSlim.WaitAsync(cancellationToken);
            try
            {
                if (!IsTokenExpired())
                {
                    logger.Verbose($"Using cached token for configuration type: {typeof(TTokenProviderConfiguration).FullName}");
                    return tokenPair.Token;
                }

                var newToken = await this.tokenProvider.RequestNewToken(cancellationToken);
                // A null provider result is stored as a null token, which counts as expired and
                // forces a new request on the next Get.
                tokenPair = (newToken ?? new Tuple<Token, DateTime>(null, default)).ToValueTuple();
                return tokenPair.Token;
            }
            finally
            {
                semaphoreSlim.Release();
            }
        }

        /// <summary>
        /// For example, a token issued at time T with expires_in 3600 is reused until T plus 59
        /// minutes and refreshed from then on.
        /// </summary>
        private bool IsTokenExpired() => tokenPair.Token == null || clock.CurrentUtcTime >= tokenPair.IssuedAt.Add(tokenPair.Token.ExpiresIn) - ExpirationBuffer;

        public async Task EnsureHealthy(CancellationToken cancellationToken = default)
        {
            await Get(cancellationToken);
        }
    }
}
