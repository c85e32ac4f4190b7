using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Skype.CallingApps.Logging;
using Microsoft.Skype.CallingApps.Logging.Obfuscation;
using Microsoft.Skype.CallingApps.ServiceClients.HttpClient;
using Newtonsoft.Json;

namespace Microsoft.Skype.CallingApps.ServiceClients.SkypeProfileService
{
    public class SkypeProfileServiceClient<TConfig> : ISkypeProfileServiceClient
        where TConfig : ISkypeProfileServiceConfig
    {
        private readonly TConfig config;
        private readonly IOutgoingHttpOperationMeasurer outgoingHttpOperationMeasurer;
        private readonly ILogger logger;
        private readonly IObfuscator obfuscator;

        /// <summary>
        /// Compiled once per client. It requires the literal prefix "8:" at the start and captures
        /// everything after it as skypename, so "8:someuser" yields "someuser".
        /// </summary>
        private readonly Regex skypeUserNameRegex;

        private string DisplayNameRetrievalPath = "/profile/v1/users/{0}/displayname";

        public const string AcceptMediaType = "application/json";
        public const string SkypeCallerHeaderName = "X-Skype-Caller";
        public const string SkypeRequestIdHeaderName = "X-Skype-Request-Id";

        private readonly System.Net.Http.HttpClient httpClient;

        public SkypeProfileServiceClient(IHttpClientFactory<SkypeProfileServiceClient<TConfig>> httpClientFactory, IOutgoingHttpOperationMeasurer outgoingHttpOperationMeasurer, TConfig config, ILogger logger, IObfuscator obfuscator)
        {
            this.outgoingHttpOperationMeasurer = outgoingHttpOperationMeasurer ?? throw new System.ArgumentNullException(nameof(outgoingHttpOperationMeasurer));
            this.logger = logger;
            this.obfuscator = obfuscator;
            this.config = config;
            this.httpClient = httpClientFactory.GetClient() ?? throw new System.ArgumentNullException(nameof(httpClientFactory));
            this.skypeUserNameRegex = new Regex("^(?<type>8:)(?<skypename>.*)", RegexOptions.Compiled);
        }

        public async Task<string> GetDisplayName(string identity, CancellationToken cancellationToken)
        {
            // Fetch cid for given mri
            var match = this.skypeUserNameRegex.Match(identity);

            // Identities without the "8:" prefix are never sent. A null identity makes Match throw
            // before this check is reached.
            if (!match.Success)
            {
                this.logger.Warning("Requested Skype Consumer display name for not a skype name. Identity:" + this.obfuscator.Obfuscate(identity, ObfuscationTag.Identity) + ". Ignored");
                return null;
            }

            string skypeName = match.Groups["skypename"].Value;

            // Setting Path replaces any path on the configured base URI but keeps its scheme, host
            // and port. URL-encoding stops characters in the name from adding path segments.
            var uriBuilder = new UriBuilder(this.config.SkypeProfileServiceUri)
            {
                Path = string.Format(this.DisplayNameRetrievalPath, HttpUtility.UrlEncode(skypeName))
            };

            var request = new HttpRequestMessage(HttpMethod.Get, uriBuilder.Uri);
            request.Headers.Accept.ParseAdd(AcceptMediaType);
            request.Headers.Add(SkypeCallerHeaderName, this.config.CallerIdentity);
            // Ties the outgoing request to the ambient trace activity of the current operation.
            request.Headers.Add(SkypeRequestIdHeaderName, Trace.CorrelationManager.ActivityId.ToString());

            try
            {
                // Wrapped so the measurer records the send as "GetDisplayName". The request is
                // built outside the try, so only sending, the status check and parsing are
                // guarded.
                var response = await this.outgoingHttpOperationMeasurer.MeasureAsync(
                        async () => await this.httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false), nameof(this.GetDisplayName))
                    .ConfigureAwait(false);

                await response.EnsureSuccessStatusCodeExtended().ConfigureAwait(false);

                var bodyResponseString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var displayNameResponse = JsonConvert.DeserializeObject<DisplayNameResponse>(bodyResponseString);
                return displayNameResponse.DisplayName;
            }
            catch (TaskCanceledException e)
            {
                // Caught before the general handler so that cancellation, including an HttpClient
                // timeout, is logged with its own message. Both handlers return null.
                this.logger.Error(e, "Operation cancelled while retrieving Skype Consumer display name for " + this.obfuscator.Obfuscate(identity, ObfuscationTag.Identity) + ": " + e.Message);
                return null;
            }
            catch (Exception e)
            {
                this.logger.Error(e, "Error occurred while retrieving Skype Consumer display name for " + this.obfuscator.Obfuscate(identity, ObfuscationTag.Identity) + ": " + e.Message);
                return null;
            }
        }

        public static IEnumerable<PiiFilter<Uri>> GetPiiUriFilters(IObfuscator obfuscator)
        {
            yield return new PiiFilter<Uri>
            {
                MatchableSubstring = string.Empty,
                MatchEvaluator = uri => ObfuscateRequestUri(uri, obfuscator),
            };
        }

        private static string ObfuscateRequestUri(Uri uri, IObfuscator obfuscator)
        {
            if (!uri.AbsoluteUri.Contains("profile/v1/users/"))
            {
                return uri.ToString();
            }

            // The URI being requested here is written using forward slashes, so we need forward slashes here too.
            string userIdSegment = uri.Segments.SkipWhile(segment => !segment.Equals("users/")).ElementAtOrDefault(1);

            if (userIdSegment != null)
            {
                // The id is the only segment that might be obfuscated upstream. We'll remove it temporarily, and add the obfuscated
                // segment back in its place.
                string userId = userIdSegment.TrimEnd('/');
                uri = new Uri(uri.ToString().Replace(userId, obfuscator.Obfuscate(userId, ObfuscationTag.Identity)));
            }

            return uri.ToString();
        }
    }
}
