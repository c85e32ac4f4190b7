    namespace Microsoft.Skype.CallingApps.ServiceClients.SchedulerService
    {
        using System;
        using System.Collections.Generic;
        using System.Diagnostics.CodeAnalysis;
        using System.Linq;
        using System.Net.Http;
        using System.Net.Http.Headers;
        using System.Reflection;
        using System.Threading;
        using System.Threading.Tasks;
        using System.Web;

        using Microsoft.Skype.CallingApps.Logging;
        using Microsoft.Skype.CallingApps.Logging.Obfuscation;
        using Microsoft.Skype.CallingApps.ServiceClients.HttpClient;
        using Microsoft.Skype.CallingApps.ServiceClients.TokenAuth;
        using Microsoft.Skype.CallingApps.ServiceClients.Validation;

        using Newtonsoft.Json;
        using Newtonsoft.Json.Linq;

        /// <summary>
        /// This provides the client functionality to handle requests to Scheduler Service APIs.
        /// </summary>
        public class SchedulerServiceClient : ISchedulerServiceClient
        {
            /// <summary>
            /// Relative path for retrieving meeting by JoinUri.
            /// </summary>
            internal const string MeetingByJoinUriRelativePath = "teams/v1/meetings/joinUrl";

            /// <summary>
            /// Relative path template (with JoinUri as parameter) for retrieving meeting by JoinUri.
            /// </summary>
            internal const string JoinUrlParameterTemplate = "joinUrl={0}";

            internal const string TelemetryIdHeader = "X-MS-Skype-MLC-Telemetry-Id";
            internal const string IfMatchHeader = "If-Match";
            internal const string UserAgentHeader = "User-Agent";
            internal const string ApplicationName = "Microsoft.Skype.CallingApps.ServiceClients.SchedulerService";
            internal const string MeetingIdKey = "meetingid";
            internal const string JoinUrlKey = "joinUrl";

            /// <summary>
            /// Read once from the assembly containing this class; UserAgent combines it with
            /// ApplicationName as the name, a slash and the four-part assembly version.
            /// </summary>
            internal static readonly string ApplicationVersion = Assembly
                .GetExecutingAssembly()
                .GetName()
                .Version.ToString();

            internal static readonly string UserAgent = $"{ApplicationName}/{ApplicationVersion}";

            /// <summary>
            /// Each key becomes a recursive JSONPath such as $..subject, which addresses matching
            /// properties at any depth of a logged body. cartUrl is kept out of this list because
            /// only parts of its query are hidden.
            /// </summary>
            private static readonly string[] RedactableKeys = new[] { "participants", "subject", "pstnConference", "links", "cartKey" };

            private readonly ISchedulerServiceConfiguration config;
            private readonly ITokenManager tokenManager;
            private readonly IOutgoingHttpOperationMeasurer outgoingHttpOperationMeasurer;
            private readonly HttpClient httpClient;
            private readonly ILogger logger;
            private readonly IObfuscator obfuscator;

            /// <summary>
            /// Initializes a new instance of the <see cref="SchedulerServiceClient" /> class.
            /// </summary>
            /// <param name="config">Client object holding configuration for interaction with Scheduler Service.</param>
            /// <param name="tokenManager">Service to obtain authorization tokens.</param>
            /// <param name="httpClientFactory">Creator of HttpClient to use for outgoing calls.</param>
            /// <param name="outgoingHttpOperationMeasurer">Measurement logger for scheduler service interaction.</param>
            /// <param name="logger">Logging service to emit logs from this client.</param>
            /// <param name="obfuscator">Obfuscator to provide data to serilogger.</param>
            public SchedulerServiceClient(
                ISchedulerServiceConfiguration config,
                ITokenManager tokenManager,
                IHttpClientFactory<SchedulerServiceClient> httpClientFactory,
                IOutgoingHttpOperationMeasurer outgoingHttpOperationMeasurer,
                ILogger logger,
                IObfuscator obfuscator)
            {
                // config is stored before ValidateConfiguration runs because the validation reads
                // this.config; a null ServiceUri therefore fails construction before the other
                // dependencies are checked.
                this.config = config ?? throw new ArgumentNullException(nameof(config));
                this.ValidateConfiguration();

                this.tokenManager = tokenManager ?? throw new ArgumentNullException(nameof(tokenManager));
                this.outgoingHttpOperationMeasurer = outgoingHttpOperationMeasurer ?? throw new ArgumentNullException(nameof(outgoingHttpOperationMeasurer));
                this.httpClient = httpClientFactory?.GetClient() ?? throw new ArgumentNullException(nameof(httpClientFactory));
                this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
                this.obfuscator = obfuscator ?? throw new ArgumentNullException(nameof(obfuscator));
            }

            /// <inheritdoc />
            public async Task<ScheduledMeeting> GetMeetingByJoinUrl(string joinUrl, string callId, CancellationToken cancellationToken)
            {
                // Only null or empty is rejected; whitespace or a non-URL string is still sent,
                // URL-encoded, as the query value.
                if (string.IsNullOrEmpty(joinUrl))
                {
                    throw new ArgumentException($"{nameof(joinUrl)} should not be null or empty");
                }

                this.logger.Verbose("Sending Scheduler request to retrieve meeting info");

                var uriBuilder = new UriBuilder(this.config.ServiceUri)
                {
                    Path = MeetingByJoinUriRelativePath,
                    Query = string.Format(JoinUrlParameterTemplate, HttpUtility.UrlEncode(joinUrl)),
                };

                var httpMessage = new HttpRequestMessage(HttpMethod.Get, uriBuilder.Uri);

                // A token is requested from the token manager on every call, before the headers
                // are added and the request is sent.
                await this.AddAuthorizationHeader(httpMessage, cancellationToken);
                AddCommonHeaders(httpMessage, callId);

                var response = await this.outgoingHttpOperationMeasurer.MeasureAsync(
                    () => this.httpClient.SendAsync(httpMessage, cancellationToken),
                    nameof(this.GetMeetingByJoinUrl));

                await response.EnsureSuccessStatusCodeExtended();

                var result = JsonConvert.DeserializeObject<ScheduledMeeting>(await response.Content.ReadAsStringAsync());
                if (result?.CartCapability != null && string.IsNullOrEmpty(result.CartCapability.MeetingId) && TryParseMeetingIdFromUrl(result.CartCapability.Url, out var meetingId))
                {
                    result.CartCapability.MeetingId = meetingId;
                }

                this.logger.Verbose("Successfully retrieved scheduled meeting");

                // A body of JSON null deserializes to null, skips the backfill through the
                // null-conditional check, and is returned as null.
                return result;
            }

            /// <summary>
            /// Get a list of JSON PII filters specific to the Scheduler Service.
            /// </summary>
            /// <param name="logger">Logger to record messages.</param>
            /// <param name="obfuscator">An obfuscator to obfuscate the properties on the response JSON.</param>
            /// <returns>An enumeration of the PII filters.</returns>
            public static IEnumerable<JsonPiiFilter> GetTeamsPiiJsonBodyFilters(ILogger logger, IObfuscator obfuscator)
            {
                var piiFilters = RedactableKeys.Select(key =>
                    new JsonPiiFilter
                    {
                        MatchableSubstring = $"$..{key}",
                        MatchEvaluator = JsonPiiFilter.CreateMatchEvaluator(value => obfuscator.Obfuscate(value, ObfuscationTag.Attribute)),
                    }).ToList();

                piiFilters.Add(new JsonPiiFilter
                {
                    MatchableSubstring = $"$..cartUrl",
                    MatchEvaluator = JsonPiiFilter.CreateMatchEvaluator(value => ObfuscateCartLink(value, logger, obfuscator)),
                });

                return piiFilters;
            }

            /// <summary>
            /// Gets response headers to be obfuscated.
            /// </summary>
            /// <param name="obfuscator">Obfuscator to be used to obfuscate headers values</param>
            /// <returns>Filters for obfuscating headers</returns>
            public static IEnumerable<PiiFilter<IEnumerable<string>>> GetPiiHeaderFilters(IObfuscator obfuscator)
            {
                // Obfuscate headers required by PII
                yield return new PiiFilter<IEnumerable<string>>()
                {
                    MatchableSubstring = "Authorization",
                    MatchEvaluator = (headers) =>
                    {
                        return obfuscator.Obfuscate(string.Join(",", headers), ObfuscationTag.Attribute);
                    },
                };
            }

            /// <summary>
            /// Gets request uris to be obfuscated.
            /// </summary>
            /// <param name="obfuscator">Obfuscator to be used to obfuscate parts of URI</param>
            /// <param name="logger">Logger to record messages</param>
            /// <returns>Filters for obfuscating uris</returns>
            public static IEnumerable<PiiFilter<Uri>> GetPiiUriFilters(IObfuscator obfuscator, ILogger logger)
            {
                yield return new PiiFilter<Uri>()
                {
                    MatchableSubstring = string.Empty,
                    MatchEvaluator = (uri) =>
                    {
                        return ObfuscateRequestUri(uri, obfuscator, logger);
                    },
                };
            }

            private void ValidateConfiguration()
            {
                ConfigurationValidation.ThrowOnNull<ISchedulerServiceConfiguration>(this.config.ServiceUri, nameof(this.config.ServiceUri));
            }

            private async Task AddAuthorizationHeader(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                var tokenResponse = await this.tokenManager.Get(cancellationToken);
                // The access token is sent as a Bearer credential; an exception from the token
                // manager propagates out of GetMeetingByJoinUrl before anything is sent.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokenResponse.AccessToken);
            }

            private static void AddCommonHeaders(HttpRequestMessage request, string telemetryId)
            {
                // TryAddWithoutValidation skips parsing of the header value and returns false
                // rather than throwing when a header cannot be added; If-Match is set to the
                // wildcard *.
                request.Headers.TryAddWithoutValidation(SchedulerServiceClient.IfMatchHeader, "*");
                request.Headers.TryAddWithoutValidation(SchedulerServiceClient.UserAgentHeader, SchedulerServiceClient.UserAgent);

                // Use a new telemetry id if none is provided.
                request.Headers.TryAddWithoutValidation(SchedulerServiceClient.TelemetryIdHeader, string.IsNullOrEmpty(telemetryId) ? Guid.NewGuid().ToString() : telemetryId);
            }

            private static string ObfuscateCartLink(JToken value, ILogger logger, IObfuscator obfuscator)
            {
                var cartUrl = value.Value<string>();
                if (string.IsNullOrWhiteSpace(cartUrl) || !Uri.TryCreate(cartUrl, UriKind.Absolute, out var uri))
                {
                    return value.ToString();
                }

                // The meetingid value uses the Attribute tag and any token query value uses the
                // Pid tag; all other query values pass through unchanged.
                return ObfuscateUri(uri, logger, (MeetingIdKey, queryValue => obfuscator.Obfuscate(queryValue, ObfuscationTag.Attribute)), ("token", queryValue => obfuscator.Obfuscate(queryValue, ObfuscationTag.Pid)));
            }

            private static string ObfuscateRequestUri(Uri uri, IObfuscator obfuscator, ILogger logger)
            {
                return ObfuscateUri(
                    uri,
                    logger,
                    (JoinUrlKey, queryValue => obfuscator.Obfuscate(queryValue, ObfuscationTag.Attribute)));
            }

            private static string ObfuscateUri(Uri uri, ILogger logger, params (string key, Func<string, string> obfuscationRule)[] rules)
            {
                var uriBase = string.Empty;
                try
                {
                    if (uri == null)
                    {
                       return string.Empty;
                    }

                    uriBase = uri.GetLeftPart(UriPartial.Path);
                    var queryParams = uri.ParseQueryString();
                    foreach (var (key, obfuscationRule) in rules)
                    {
                        // Keys are found case-insensitively, and the original spelling is kept
                        // when the value is written back; a rule whose value is missing or
                        // whitespace leaves the collection untouched.
                        var sourceKey = queryParams.AllKeys.FirstOrDefault(x => string.Equals(x, key, StringComparison.InvariantCultureIgnoreCase));
                        var value = queryParams.Get(sourceKey);
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            value = obfuscationRule.Invoke(value);
                            queryParams.Set(sourceKey, value);
                        }
                    }

                    // The query text comes from the parsed collection's string form, so the result
                    // ends in ? even when the URI had no query.
                    return $"{uriBase}?{queryParams}";
                }
                catch (Exception ex)
                {
                    // On any failure the error is logged and only the query-less base is returned,
                    // or an empty string if the failure came before the base was computed, so no
                    // query value reaches the result.
                    logger.Error(ex, "Could not obfuscate URL");
                }

                return uriBase;
            }

            private static bool TryParseMeetingIdFromUrl(string cartUrl, out string meetingId)
            {
                meetingId = null;

                // Uri.TryCreate returns false for null, so a missing cartUrl ends the backfill
                // without changes.
                if (!Uri.TryCreate(cartUrl, UriKind.Absolute, out var uri))
                {
                    return false;
                }

                // The method reports true for any absolute URL; meetingId is null when the query
                // has no meetingid key.
                meetingId = GetUrlQueryValueByKey(uri, MeetingIdKey);

                return true;
            }

            private static string GetUrlQueryValueByKey(Uri uri, string key)
            {
                var queryParams = uri.ParseQueryString();

                // The first key equal to the requested one, ignoring case, is used; a missing key
                // returns null.
                key = queryParams.AllKeys.FirstOrDefault(x => string.Equals(x, key, StringComparison.InvariantCultureIgnoreCase));
                if (string.IsNullOrEmpty(key))
                {
                    return null;
                }

                return queryParams.Get(key);
            }
        }
    }
