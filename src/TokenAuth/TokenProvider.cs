/*
 * Requests tokens with the client-credentials grant by posting a form body to a service URI. The
 * constructor takes an HttpClient from the factory and validates the configuration: a ServiceUri,
 * a non-blank ClientId, and exactly one of Scope or Resource. RequestNewToken builds the body and
 * asks the overridable PrepareServiceUri for the target. It times the send through the measurer,
 * turns a failure status into an HttpException, and returns the parsed Token with the clock time
 * at which it was read. A static helper supplies a JSON filter that masks access_token values.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Skype.CallingApps.Logging;
using Microsoft.Skype.CallingApps.Logging.Obfuscation;
using Microsoft.Skype.CallingApps.ServiceClients.HttpClient;

namespace Microsoft.Skype.CallingApps.ServiceClients.TokenAuth
{
    public class TokenProvider<TTokenProviderConfiguration> : ITokenProvider<TTokenProviderConfiguration>
        where TTokenProviderConfiguration : ITokenProviderConfiguration<TTokenProviderConfiguration>
    {
        private readonly System.Net.Http.HttpClient httpClient;
        private readonly IClock clock;
        private readonly ILogger logger;
        private readonly IOutgoingHttpOperationMeasurer outgoingHttpOperationMeasurer;

        protected readonly ITokenProviderConfiguration<TTokenProviderConfiguration> config;

        public TokenProvider(IHttpClientFactory<TokenProvider<TTokenProviderConfiguration>> clientFactory, IOutgoingHttpOperationMeasurer outgoingHttpOperationMeasurer, ITokenProviderConfiguration<TTokenProviderConfiguration> config, IClock clock, ILogger logger)
        {
            httpClient = clientFactory?.GetClient() ?? throw new ArgumentNullException(nameof(clientFactory));
            this.outgoingHttpOperationMeasurer = outgoingHttpOperationMeasurer ?? throw new ArgumentNullException(nameof(outgoingHttpOperationMeasurer));
            this.config = config ?? throw new ArgumentNullException(nameof(config));
            // Runs right after config is set, because it reads config, and before clock and logger
            // are checked, so a bad configuration is reported first.
            ValidateConfiguration();
            this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        protected virtual Uri PrepareServiceUri()
        {
            return this.config.ServiceUri;
        }

        public async Task<System.Tuple<Token, DateTime>> RequestNewToken(CancellationToken cancellationToken = default)
        {
            this.logger.Verbose($"New token requested from service for configuration type: {this.config.GetType().FullName}");

            var content = $"grant_type={HttpUtility.UrlEncode("client_credentials")}" +
                          $"&client_id={HttpUtility.UrlEncode(this.config.ClientId)}" +
                          $"&client_secret={HttpUtility.UrlEncode(this.config.ClientSecret)}";

            // With the configuration as validated in the constructor, one of the branches below
            // fills the body; each appends its own field to the shared client-credentials content.
            var body = string.Empty;
            if (!string.IsNullOrEmpty(this.config.Scope))
            {
                body = $"{content}&scope={HttpUtility.UrlEncode(this.config.Scope)}";
            }

            if (!string.IsNullOrEmpty(this.config.Resource))
            {
                body = $"{content}&resource={HttpUtility.UrlEncode(this.config.Resource)}";
            }

            var serviceUri = this.PrepareServiceUri();
            using var request = new HttpRequestMessage(HttpMethod.Post, serviceUri) { Content = new StringContent(body, Encoding.UTF8, "application/x-www-form-urlencoded") };
            // The send is wrapped for measurement under the name RequestToken; both request and
            // response are disposed when the method returns.
            using var response = await this.outgoingHttpOperationMeasurer.MeasureAsync(
                async () => await this.httpClient.SendAsync(request, cancellationToken),
                "RequestToken");

            await response.EnsureSuccessStatusCodeExtended();

            this.logger.Verbose($"Token successfully requested from server for configuration type: {this.config.GetType().FullName}");
            // The issue time is read after the body has been parsed, and it becomes the start of
            // the lifetime that TokenLifetimeManager checks.
            return new Tuple<Token, DateTime>(await response.Content.ReadAsAsync<Token>(cancellationToken), this.clock.CurrentUtcTime);
        }

        private void ValidateConfiguration()
        {
            Validation.ConfigurationValidation.ThrowOnNull<ITokenProviderConfiguration<TTokenProviderConfiguration>>(this.config.ServiceUri, nameof(this.config.ServiceUri));
            Validation.ConfigurationValidation.ThrowOnNullOrEmpty<ITokenProviderConfiguration<TTokenProviderConfiguration>>(config.ClientId, nameof(config.ClientId));

            // either scope or resource should be provided
            if (string.IsNullOrEmpty(this.config.Scope) == string.IsNullOrEmpty(this.config.Resource) /* exclusive or */)
            {
                // Equal emptiness means both are missing or both are set. Scope set with Resource
                // empty passes, while both empty or both set throw.
                throw new ArgumentNullException("One and only one of Scope and Resource should be provided");
            }
        }

        public static System.Collections.Generic.IEnumerable<JsonPiiFilter> GetTeamsPiiJsonBodyFilters(IObfuscator obfuscator)
        {
            yield return new JsonPiiFilter
            {
                MatchableSubstring = "$..access_token",
                MatchEvaluator = JsonPiiFilter.CreateMatchEvaluator(value => obfuscator.Obfuscate(value.ToString(), ObfuscationTag.TeamsAccountToken))
            };
        }
    }
}
