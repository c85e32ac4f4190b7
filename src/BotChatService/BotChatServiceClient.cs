/*
 * Posts one bot activity to a chat thread. Notify validates its arguments, serializes the activity
 * to JSON and builds a POST to the thread's activities path under ServiceUri. It then adds a
 * bearer token from the token manager, times the send with the measurer and throws on a
 * non-success status.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Bot.Schema;
using Microsoft.Skype.CallingApps.Logging;
using Microsoft.Skype.CallingApps.ServiceClients.HttpClient;
using Microsoft.Skype.CallingApps.ServiceClients.TokenAuth;
using Microsoft.Skype.CallingApps.ServiceClients.Validation;
using Newtonsoft.Json;

namespace Microsoft.Skype.CallingApps.ServiceClients.BotChatService
{
    /// <summary>
    /// Posts bot activities to a chat thread with the bearer token of the token manager.
    /// </summary>
    public class BotChatServiceClient<TConfig> : IBotChatServiceClient
        where TConfig : IBotChatServiceConfiguration
    {
        /// <summary>
        /// Relative, so it resolves under the path of ServiceUri when that URI ends in "/".
        /// </summary>
        private const string ActivitiesPathTemplate = "v3/conversations/{0}/activities";

        private readonly System.Net.Http.HttpClient httpClient;
        private readonly IOutgoingHttpOperationMeasurer outgoingHttpOperationMeasurer;
        private readonly TConfig config;
        private readonly ITokenManager tokenManager;
        private readonly ILogger logger;

        public BotChatServiceClient(
            IHttpClientFactory<BotChatServiceClient<TConfig>> httpClientFactory,
            IOutgoingHttpOperationMeasurer outgoingHttpOperationMeasurer,
            TConfig config,
            ITokenManager tokenManager,
            ILogger logger)
        {
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            this.config = config;
            // ServiceUri is the only setting this client reads, so it is the only one validated.
            ConfigurationValidation.ThrowOnNull<TConfig>(this.config.ServiceUri, nameof(this.config.ServiceUri));
            this.httpClient = httpClientFactory?.GetClient() ?? throw new ArgumentNullException(nameof(httpClientFactory));
            this.outgoingHttpOperationMeasurer = outgoingHttpOperationMeasurer ?? throw new ArgumentNullException(nameof(outgoingHttpOperationMeasurer));
            this.tokenManager = tokenManager ?? throw new ArgumentNullException(nameof(tokenManager));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task Notify(string threadId, IActivity message, CancellationToken cancellationToken)
        {
            // Whitespace-only thread ids are rejected along with null and empty ones.
            if (string.IsNullOrWhiteSpace(threadId))
            {
                throw new ArgumentException($"Parameter {nameof(threadId)} cannot be null or empty", nameof(threadId));
            }

            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            this.logger.Verbose($"Posting a {message.Type} activity to a bot chat thread");
            var request = new HttpRequestMessage(
                HttpMethod.Post,
                new Uri(this.config.ServiceUri, string.Format(ActivitiesPathTemplate, Uri.EscapeDataString(threadId))))
            {
                // Json.NET serializes the runtime type of the activity using its default settings.
                Content = new StringContent(JsonConvert.SerializeObject(message), Encoding.UTF8, "application/json")
            };

            // The token is fetched only after the request is built; if fetching fails, nothing is
            // sent.
            var token = await this.tokenManager.Get(cancellationToken);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);

            var response = await this.outgoingHttpOperationMeasurer.MeasureAsync(
                async () => await this.httpClient.SendAsync(request, cancellationToken),
                nameof(this.Notify));
            // A success status returns nothing further; any other status throws from here.
            await response.EnsureSuccessStatusCodeExtended();
        }
    }
}
