namespace Microsoft.Skype.CallingApps.ServiceClients.OptionsService
{
    using Microsoft.Skype.CallingApps.Logging;
    using Microsoft.Skype.CallingApps.Logging.Obfuscation;
    using Microsoft.Skype.CallingApps.ServiceClients.HttpClient;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Options service client.
    /// </summary>
    public class OptionsServiceClient : IOptionsServiceClient
    {
        /// <summary>
        /// Formatted with string.Format, so the user id and option name go into the path without
        /// escaping; a value holding '/' or '?' changes the request path.
        /// </summary>
        private const string UserOptionsTemplate = "/options/v1/users/{0}/options/{1}";
        private const string SkypeCallerHeaderName = "X-Skype-Caller";

        private static readonly string[] ExcludedJsonBodyFieldsFromFiltering = new[] { "name", "is_default" };

        private readonly ILogger logger;
        private readonly IObfuscator obfuscator;
        private readonly IOutgoingHttpOperationMeasurer outgoingHttpOperationMeasurer;
        private readonly IOptionsServiceClientConfiguration configuration;
        private readonly HttpClient httpClient;

        public OptionsServiceClient(ILogger logger, IObfuscator obfuscator, IHttpClientFactory<OptionsServiceClient> httpClientFactory, IOutgoingHttpOperationMeasurer outgoingHttpOperationMeasurer, IOptionsServiceClientConfiguration configuration)
        {
            this.configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            // Runs before the http client is fetched, so a bad endpoint or empty service name
            // fails construction without touching the factory.
            this.CheckConfiguration(configuration);

            this.httpClient = httpClientFactory?.GetClient() ?? throw new ArgumentNullException(nameof(httpClientFactory));

            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.obfuscator = obfuscator ?? throw new ArgumentNullException(nameof(obfuscator));
            // Not null-checked, unlike the other dependencies; a null measurer only fails later,
            // at the first request.
            this.outgoingHttpOperationMeasurer = outgoingHttpOperationMeasurer;
        }

        /// <inheritdoc/>
        public async Task<string> GetUserOption(string userId, string optionName, CancellationToken cancellationToken = default)
        {
            this.logger.Verbose("Getting option: " + optionName + " for user: " + this.obfuscator.Obfuscate(userId, ObfuscationTag.SkypeUserId));

            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, this.CreateUserOptionUri(userId, optionName));
            this.AddNecessaryHeaders(request);

            HttpResponseMessage getUserOptionResponse =
                await this.outgoingHttpOperationMeasurer.MeasureAsync(async () => await this.httpClient.SendAsync(request, cancellationToken), operationName: nameof(this.GetUserOption));
            await getUserOptionResponse.EnsureSuccessStatusCodeExtended();

            string responseBody = await getUserOptionResponse.Content.ReadAsStringAsync();
            // The body is read as untyped JSON; a missing "value" property gives null, and a
            // non-string value is converted when the dynamic result is returned as string.
            dynamic response = JsonConvert.DeserializeObject(responseBody);
            return response.value;
        }

        /// <inheritdoc/>
        public async Task SetUserOption(string userId, string optionName, string optionKey, object optionValue, CancellationToken cancellationToken = default)
        {
            this.logger.Verbose("Setting option: " + optionName + " to: " + this.obfuscator.Obfuscate(optionValue, ObfuscationTag.SkypeUserId) + " for user: " + this.obfuscator.Obfuscate(userId, ObfuscationTag.SkypeUserId));

            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, this.CreateUserOptionUri(userId, optionName))
            {
                Content = this.CreateJsonContent(optionKey, optionValue),
            };
            this.AddNecessaryHeaders(request);

            HttpResponseMessage setUserOptionResponse =
                await this.outgoingHttpOperationMeasurer.MeasureAsync(async () => await this.httpClient.SendAsync(request, cancellationToken), operationName: nameof(this.SetUserOption));
            await setUserOptionResponse.EnsureSuccessStatusCodeExtended();
        }

        /// <summary>
        /// Gets a enumeration of all json body filters from the options serivce client to filter out sensitive data from logs.
        /// </summary>
        /// <param name="obfuscator">The obfuscator used to obfuscate the sensitive data in the logs.</param>
        /// <returns>A enumeration of <see cref="JsonPiiFilter"/>s.</returns>
        public static IEnumerable<JsonPiiFilter> GetPiiJsonBodyFilters(IObfuscator obfuscator)
        {
            if (obfuscator == null)
            {
                throw new ArgumentNullException(nameof(obfuscator));
            }

            yield return new JsonPiiFilter
            {
                MatchableSubstring = "$",
                MatchEvaluator = JsonPiiFilter.CreateMatchEvaluator(token => ObfuscateOptionValues(token, obfuscator))
            };
        }

        private void CheckConfiguration(IOptionsServiceClientConfiguration configuration)
        {
            // The relative option path is combined with this endpoint in CreateUserOptionUri,
            // which needs an absolute base.
            if (!configuration.OptionsServiceEndpoint.IsAbsoluteUri)
            {
                throw new ArgumentException($"{nameof(configuration.OptionsServiceEndpoint)} must be an absoluteUri, but is: {configuration.OptionsServiceEndpoint}");
            }

            if (string.IsNullOrEmpty(configuration.ServiceName))
            {
                throw new ArgumentException($"{nameof(configuration.ServiceName)} can't be null or empty.");
            }
        }

        /// <summary>
        /// This method obfuscates the option value, which may have PII inside of it.
        /// OptionValue can be an object, or a simple JToken value.  When it's an object, it'll be a JObject,
        /// which we need to loop through it's JProperties and obfuscate it's values.
        /// In either case (JProperty or JToken) it can have children:
        /// 1) can have children that are an object JProperty/JToken, so this method will loop recursively through those
        /// 2) can have children that are an array JProperty/JToken, so we call the ObfuscateJsonArray method.
        /// 3) can have children that are a value, where we do want to call the obfuscator
        /// </summary>
        private static string ObfuscateOptionValues(JToken token, IObfuscator obfuscator)
        {
            // Bodies that are not JSON objects, such as arrays or bare values, are logged as they
            // are.
            JObject jObject = token as JObject;
            if (jObject == null)
            {
                return token.ToString();
            }

            // Single() throws unless exactly one property remains after excluding "name" and
            // "is_default"; for example {"name":"x","is_default":true,"value":{...}} keeps only
            // "value".
            OptionsServiceClient.ObfuscateJsonProperty(jObject.Children<JProperty>().Where(p => !OptionsServiceClient.ExcludedJsonBodyFieldsFromFiltering.Contains(p.Name)).Single(), obfuscator);
            return JsonConvert.SerializeObject(jObject);
        }

        private static void ObfuscateJsonProperty(JProperty jProperty, IObfuscator obfuscator)
        {
            foreach (JToken property in jProperty.Children())
            {
                if (property is JObject jObject)
                {
                    foreach (var jChildProperty in jObject.Properties())
                    {
                        OptionsServiceClient.ObfuscateJsonProperty(jChildProperty, obfuscator);
                    }

                    continue;
                }

                if (property is JArray jArray)
                {
                    OptionsServiceClient.ObfuscateJsonArray(jArray, obfuscator);
                    continue;
                }

                if (property is JValue jValue)
                {
                    jValue.Replace(new JValue(obfuscator.Obfuscate(jValue.Value, ObfuscationTag.SkypeUserId)));
                }
            }
        }

        private static void ObfuscateJsonArray(JArray jArray, IObfuscator obfuscator)
        {
            // Only objects inside arrays are walked; bare values directly in an array are left as
            // they are.
            foreach (JToken item in jArray.Children())
            {
                if (item is JObject jsonObject)
                {
                    foreach (var jObjectProperty in jsonObject.Properties())
                    {
                        OptionsServiceClient.ObfuscateJsonProperty(jObjectProperty, obfuscator);
                    }
                }
            }
        }

        /// <summary>
        /// Gets a enumeration of all Uri Pii filters from the options serivce client to filter out sensitive data from logs.
        /// </summary>
        /// <param name="obfuscator">The obfuscator used to obfuscate the sensitive data in the logs.</param>
        /// <returns>A enumeration of <see cref="PiiFilter{TInputType}"/>s.</returns>
        public static IEnumerable<PiiFilter<Uri>> GetPiiUriFilters(IObfuscator obfuscator)
        {
            // An empty matchable substring lets every request URI reach the evaluator, which
            // filters on "users" itself.
            yield return new PiiFilter<Uri>
            {
                MatchableSubstring = string.Empty,
                MatchEvaluator = uri => ObfuscateRequestUri(uri.ToString(), obfuscator)
            };
        }

        private static string ObfuscateRequestUri(string uriString, IObfuscator obfuscator)
        {
            // Quick exit for URIs without a users segment; these are returned unchanged.
            if (!uriString.Contains("users"))
            {
                return uriString;
            }

            if (Uri.TryCreate(uriString, UriKind.Absolute, out Uri uri))
            {
                // The segment after "users/" is taken as the id; for
                // /options/v1/users/abc/options/x the segments give "abc/", trimmed to "abc".
                string id = uri.Segments.SkipWhile(segment => !segment.Equals("users/")).ElementAtOrDefault(1);
                if (id != null)
                {
                    id = id.TrimEnd('/');
                    // Replace acts on the whole URI text, so every occurrence of the id string is
                    // swapped, even outside the users segment.
                    uri = new Uri(uri.ToString().Replace(id, obfuscator.Obfuscate(id, ObfuscationTag.SkypeUserId)));
                }
            }

            // Falls back to the input text when it could not be parsed as an absolute URI.
            return uri?.ToString() ?? uriString;
        }

        private StringContent CreateJsonContent(string optionKey, object optionValue)
        {
            JObject requestBody = new JObject();
            // FromObject serializes the value with default settings, so an object value becomes a
            // nested JSON object under optionKey.
            JToken requestBodyValue = JToken.FromObject(optionValue);
            requestBody.Add(optionKey, requestBodyValue);

            // Sent as {"<optionKey>": <value>} with an explicit JSON content type.
            return new StringContent(requestBody.ToString()) { Headers = { ContentType = new MediaTypeHeaderValue("application/json") } };
        }

        /// <summary>
        /// Returns an absolute uri for a given user and option name.
        /// </summary>
        /// <param name="userId">The userId for which to get the option.</param>
        /// <param name="optionName">The name of the option.</param>
        /// <returns> An absolute uri.</returns>
        private Uri CreateUserOptionUri(string userId, string optionName)
        {
            string relativeOptionUri = string.Format(UserOptionsTemplate, userId, optionName);
            return new Uri(this.configuration.OptionsServiceEndpoint, relativeOptionUri);
        }

        /// <summary>
        /// Adds the mandatory headers to the request.
        /// </summary>
        /// <param name="request">The request.</param>
        private void AddNecessaryHeaders(HttpRequestMessage request)
        {
            // Headers.Add throws if the header is already on the request, so each request must
            // pass through here exactly once.
            request.Headers.Add(SkypeCallerHeaderName, this.configuration.ServiceName);
            request.Headers.Add("Accept", "application/json");
        }
    }
}
