namespace Microsoft.Skype.CallingApps.ServiceClients.IC3PubSubClient
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.Skype.CallingApps.Logging;
    using Microsoft.Skype.CallingApps.Logging.Obfuscation;
    using Microsoft.Skype.CallingApps.ServiceClients.HttpClient;
    using Microsoft.Skype.CallingApps.ServiceClients.IC3PubSubClient.DataModel;
    using Microsoft.Skype.CallingApps.ServiceClients.Validation;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// A client to send Recording Events to IC3.
    /// </summary>
    public class IC3PubSubClient<TConfiguration> : IIC3PubSubClient<TConfiguration>
        where TConfiguration : IIC3PubSubClientConfiguration
    {
        private readonly HttpClient httpClient;
        private readonly IOutgoingHttpOperationMeasurer outgoingHttpOperationMeasurer;
        private readonly IIC3PubSubClientConfiguration config;
        private readonly ILogger logger;
        private readonly IClock clock;

        /// <summary>
        /// Initializes a new instance of the <see cref="IC3PubSubClient{TConfiguration}"/> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="config">The client configuration for the IC3 Pub Sub client.</param>
        /// <param name="httpClientFactory">HTTP client for making requests to backend service.</param>
        /// <param name="outgoingHttpOperationMeasurer">To measure outgoing http requests.</param>
        /// <param name="clock">Clock source to get UTC time.</param>
        public IC3PubSubClient(
            ILogger logger,
            IIC3PubSubClientConfiguration config,
            IHttpClientFactory<IIC3PubSubClient<TConfiguration>> httpClientFactory,
            IOutgoingHttpOperationMeasurer outgoingHttpOperationMeasurer,
            IClock clock)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.config = config ?? throw new ArgumentNullException(nameof(config));
            // This throws the same exception whether the factory is null or its GetClient returns
            // null.
            this.httpClient = httpClientFactory?.GetClient() ?? throw new ArgumentNullException(nameof(httpClientFactory));
            this.outgoingHttpOperationMeasurer = outgoingHttpOperationMeasurer ?? throw new ArgumentNullException(nameof(outgoingHttpOperationMeasurer));
            this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
            // This runs after every field is assigned, because the validation reads this.config.
            this.ValidateConfiguration();
        }

        /// <inheritdoc/>
        public async Task PublishRecordingEvent(RecordingEvent recordingEvent, CancellationToken cancellationToken = default)
        {
            // The enabled check comes before the null check, so a disabled client returns quietly
            // even when given a null event.
            if (!this.config.Enabled)
            {
                this.logger.Verbose($"Publish {nameof(RecordingEvent)} is disabled.");
                return;
            }

            if (recordingEvent == null)
            {
                throw new ArgumentNullException(
                                                nameof(recordingEvent),
                                                $"{nameof(recordingEvent)} cannot be null.");
            }

            // Both the request and its JSON content are disposed when this block ends, after the
            // response has been checked.
            using (var request = new HttpRequestMessage(HttpMethod.Post, this.config.ServiceUri)
            {
                Content = CreateJsonContent(recordingEvent),
            })
            {
                await AddCommonHeaders(request);

                // The send is timed under the name "PublishRecordingEvent", and the cancellation
                // token goes only to the send. The response is disposed when the enclosing block
                // ends.
                using var response = await this.outgoingHttpOperationMeasurer.MeasureAsync(async () => await this.httpClient.SendAsync(request, cancellationToken), operationName: nameof(PublishRecordingEvent));
                await response.EnsureSuccessStatusCodeExtended();
            }
        }

        private async Task AddCommonHeaders(HttpRequestMessage request)
        {
            // The header value is built as "partnerName=" plus the configured name, so a partner
            // name of "recorder" gives "partnerName=recorder".
            request.Headers.Add("OriginService", "partnerName=" + this.config.PartnerName);
            // The value comes from the injected clock's UTC tick count, so a count of 5 gives
            // "tcid=5". Two requests made in the same tick get the same value.
            request.Headers.Add("ContextId", $"tcid={this.clock.CurrentUtcTime.Ticks}");
        }

        private void ValidateConfiguration()
        {
            // A null ServiceUri is rejected here. An empty PartnerName is rejected by the next
            // check, so the header built in AddCommonHeaders always has a name after
            // "partnerName=".
            ConfigurationValidation.ThrowOnNull<IIC3PubSubClientConfiguration>(this.config.ServiceUri, nameof(this.config.ServiceUri));
            ConfigurationValidation.ThrowOnNullOrEmpty<IIC3PubSubClientConfiguration>(this.config.PartnerName, nameof(this.config.PartnerName));
        }

        /// <summary>
        /// Gets an enumeration of all json body filters from the service client to filter out sensitive data from logs.
        /// </summary>
        /// <param name="obfuscator">The obfuscator used to obfuscate the sensitive data in the logs.</param>
        /// <returns>An enumeration of <see cref="JsonPiiFilter"/>s.</returns>
        public static IEnumerable<JsonPiiFilter> GetPiiJsonBodyFilters(IObfuscator obfuscator)
        {
            // This is an iterator, so the null check runs only when enumeration starts, not when
            // the method is called.
            if (obfuscator == null)
            {
                throw new ArgumentNullException(
                                                nameof(obfuscator),
                                                $"{nameof(obfuscator)} cannot be null.");
            }

            // This filter obfuscate ownerOid
            yield return new JsonPiiFilter
            {
                MatchableSubstring = "$..ownerOID",
                MatchEvaluator = (JToken jsonValue) =>
                {
                    // The JSONPath "$..ownerOID" matches the property at any depth, and it uses
                    // the same name that RecordingEvent serializes.
                    return obfuscator.Obfuscate(jsonValue, ObfuscationTag.SkypeUserId);
                },
            };

            // This filter obfuscate ownerTid
            yield return new JsonPiiFilter
            {
                MatchableSubstring = "$..ownerTID",
                MatchEvaluator = (JToken jsonValue) =>
                {
                    // The tenant id gets the same SkypeUserId tag as the owner id.
                    return obfuscator.Obfuscate(jsonValue, ObfuscationTag.SkypeUserId);
                },
            };
        }

        private static StringContent CreateJsonContent(object jsonData)
        {
            // Default serializer settings use the JsonProperty names, such as "recordingUri". The
            // read-only EventType is also written out as "CallRecordingEvent". The content type is
            // set to application/json, replacing StringContent's default of text/plain.
            return new StringContent(JsonConvert.SerializeObject(jsonData))
            {
                Headers = { ContentType = new MediaTypeHeaderValue("application/json") },
            };
        }
    }
}
