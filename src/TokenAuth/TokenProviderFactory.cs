/*
 * Creates token providers from one stored configuration and a shared set of HTTP, measurement,
 * clock and logging dependencies.
 */
using Microsoft.Skype.CallingApps.Logging;
using Microsoft.Skype.CallingApps.ServiceClients.HttpClient;

namespace Microsoft.Skype.CallingApps.ServiceClients.TokenAuth
{
    public class TokenProviderFactory<TTokenProviderConfiguration> : ITokenProviderFactory<TTokenProviderConfiguration> where TTokenProviderConfiguration : ITokenProviderConfiguration<TTokenProviderConfiguration>
    {
        /// <summary>
        /// Passed to every provider, so all tenants share one client id, secret and URI template.
        /// </summary>
        private readonly TTokenProviderConfiguration configuration;
        private readonly IHttpClientFactory<TokenProvider<TTokenProviderConfiguration>> httpClientFactory;
        private readonly IOutgoingHttpOperationMeasurer outgoingHttpOperationMeasurer;
        private readonly IClock clock;
        private readonly ILogger logger;

        public TokenProviderFactory(TTokenProviderConfiguration configuration, IHttpClientFactory<TokenProvider<TTokenProviderConfiguration>> httpClientFactory, IOutgoingHttpOperationMeasurer outgoingHttpOperationMeasurer, IClock clock, ILogger logger)
        {
            this.configuration = configuration;
            this.httpClientFactory = httpClientFactory;
            this.outgoingHttpOperationMeasurer = outgoingHttpOperationMeasurer;
            this.clock = clock;
            this.logger = logger;
        }

        /// <summary>
        /// Every provider is tenant-specific, and a null tenant resolves to the common tenant when
        /// the URI is prepared. Nothing is cached: each call builds a new provider, which takes a
        /// client from the HTTP client factory and validates the configuration, throwing there if
        /// the configuration is invalid.
        /// </summary>
        public ITokenProvider<TTokenProviderConfiguration> CreateTokenProvider(string tenant = null) =>
            new TenantSpecificTokenProvider<TTokenProviderConfiguration>(
                tenant,
                this.httpClientFactory,
                this.outgoingHttpOperationMeasurer,
                this.configuration,
                this.clock,
                this.logger);
    }
}
