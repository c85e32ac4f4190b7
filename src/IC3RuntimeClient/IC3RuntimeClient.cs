namespace Microsoft.Skype.CallingApps.ServiceClients.IC3RuntimeClient
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using System.Text;
    using System.Threading.Tasks;
    using Microsoft.Skype.CallingApps.Logging;
    using Microsoft.Skype.CallingApps.Logging.Obfuscation;
    using Microsoft.Skype.CallingApps.ServiceClients.HttpClient;
    using Microsoft.Skype.CallingApps.ServiceClients.IC3RuntimeClient.DataModel;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// IC3 client implements runtime API for IC3 teams service.
    /// IC3 is particularly used to get settings for the user.
    /// IC3 runtime url is different for each tenant and user based on user affinity. Resolve url for the client from IRuntimeProvider.
    /// </summary>
    public class IC3RuntimeClient<TConfig> : IIC3RuntimeClient
        where TConfig : IIC3RuntimeServiceConfig
    {
        private const string BatchUserDataUrl = "/v2/batchuserdata";

        private readonly HttpClient httpClient;
        private readonly IOutgoingHttpOperationMeasurer outgoingHttpOperationMeasurer;

        private readonly TConfig config;

        /// <summary>
        /// Initializes a new instance of the <see cref="IC3RuntimeClient{TConfig}"/> class.
        /// </summary>
        /// <param name="httpClientFactory">The factory which creates http client for to make requests to IC3 runtime APIs.</param>
        /// <param name="outgoingHttpOperationMeasurer">The outgoingHttpOperationMeasurer.</param>
        /// <param name="config">The client configuration for the runtime api.</param>
        public IC3RuntimeClient(
            IHttpClientFactory<IC3RuntimeClient<TConfig>> httpClientFactory,
            IOutgoingHttpOperationMeasurer outgoingHttpOperationMeasurer,
            TConfig config)
        {
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            this.httpClient = httpClientFactory?.GetClient() ?? throw new ArgumentNullException(nameof(httpClientFactory));
            this.outgoingHttpOperationMeasurer = outgoingHttpOperationMeasurer ?? throw new ArgumentNullException(nameof(outgoingHttpOperationMeasurer));
            this.config = config;
        }

        /// <inheritdoc/>
        public async Task<IC3UserData> FetchSettings(string userMri, Guid tenantId, IEnumerable<string> queryFields)
        {
            // Guard against bad arguments early.
            if (userMri == null || queryFields == null)
            {
                // An empty tenant id is not rejected here; only the MRI and the field list are
                // checked.
                throw new ArgumentException("All arguments must be provided.");
            }

            // Materialized once so the sequence is not enumerated again for the check and the
            // serialization.
            string[] userSettings = queryFields.ToArray();
            if (!userSettings.Any())
            {
                throw new ArgumentException("Provide at least one element in query fields.");
            }

            // Define variation body for http request.
            var requestBodyModel = new IC3RuntimeQuery(userMri, tenantId, userSettings);
            string serializedBody = JsonConvert.SerializeObject(requestBodyModel);

            // Do HTTP Request.
            JArray userSettingsInJsonArray;
            // BatchUserDataUrl starts with '/', so it replaces any path on ServiceUri rather than
            // being appended to it.
            var runtimeUri = new Uri(this.config.ServiceUri, new Uri(BatchUserDataUrl, UriKind.Relative));
            HttpResponseMessage response;
            // The content is disposed after the status check; the response body is read afterwards
            // from the response, which is disposed once it is parsed.
            using (var postContent = new StringContent(serializedBody, Encoding.UTF8, "application/json"))
            {
                response = await
                    this.outgoingHttpOperationMeasurer.MeasureAsync(async () => await this.httpClient.PostAsync(runtimeUri, postContent).ConfigureAwait(continueOnCapturedContext: false), operationName: "RuntimeApiSettingFetch")
                    .ConfigureAwait(continueOnCapturedContext: false);
                // Non-success statuses throw before the body is parsed.
                await response.EnsureSuccessStatusCodeExtended().ConfigureAwait(continueOnCapturedContext: false);
            }

            // The body must be a JSON array; any other shape makes JArray.Parse throw.
            using (response)
            {
                userSettingsInJsonArray = JArray.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(continueOnCapturedContext: false));
            }

            // We are querying for only user. But in theory we can query for multiple users and get settings/policy for all of them.
            // But here, expecting only one element from call.
            if (userSettingsInJsonArray.Count != 1)
            {
                throw new InvalidResponseFromIC3RuntimeException($"Can't parse runtime result. Requested for only for one user but got response for {userSettingsInJsonArray.Count()}.");
            }

            // The cast throws if the single element is not a JSON object.
            return new IC3UserData((JObject)userSettingsInJsonArray[0]);
        }

        /// <summary>
        /// Gets a enumeration of all json body filters from the IC3 runtime client to filter out sensitive data from logs.
        /// </summary>
        /// <param name="obfuscator">The obfuscator used to obfuscate the sensitive data in the logs.</param>
        /// <returns>A enumeration of <see cref="JsonPiiFilter"/>s.</returns>
        public static IEnumerable<JsonPiiFilter> GetTeamsPiiJsonBodyFilters(IObfuscator obfuscator)
        {
            if (obfuscator == null)
            {
                throw new ArgumentNullException(nameof(obfuscator));
            }

            // This filter obfuscate mris
            yield return new JsonPiiFilter
            {
                MatchableSubstring = "$..mri",
                MatchEvaluator = (JToken jsonValue) =>
                {
                    return obfuscator.Obfuscate(jsonValue, ObfuscationTag.SkypeUserId);
                },
            };

            // This filter obfuscate oids
            yield return new JsonPiiFilter
            {
                MatchableSubstring = "$..oid",
                MatchEvaluator = (JToken jsonValue) => obfuscator.Obfuscate(jsonValue, ObfuscationTag.SkypeUserId),
            };
        }
    }
}
