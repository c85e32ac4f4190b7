using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Skype.CallingApps.Logging;
using Microsoft.Skype.CallingApps.Logging.Obfuscation;
using Microsoft.Skype.CallingApps.ServiceClients.HttpClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Skype.CallingApps.ServiceClients.TeamsMiddleTier
{
    public class TeamsMiddleTierClient<TConfig> : ITeamsMiddleTierClient
        where TConfig : ITeamsMiddleTierConfig
    {
        private readonly System.Net.Http.HttpClient httpClient;
        private readonly ILogger logger;
        private readonly IOutgoingHttpOperationMeasurer outgoingHttpOperationMeasurer;
        private readonly IObfuscator obfuscator;
        private readonly IEnterpriseIdChecker idChecker;
        private readonly TConfig config;

        public TeamsMiddleTierClient(IHttpClientFactory<TeamsMiddleTierClient<TConfig>> httpClientFactory, IOutgoingHttpOperationMeasurer outgoingHttpOperationMeasurer, TConfig config, ILogger logger, IObfuscator obfuscator, IEnterpriseIdChecker idChecker)
        {
            this.outgoingHttpOperationMeasurer = outgoingHttpOperationMeasurer ?? throw new System.ArgumentNullException(nameof(outgoingHttpOperationMeasurer));
            this.obfuscator = obfuscator;
            this.logger = logger;
            this.config = config;
            this.httpClient = httpClientFactory?.GetClient() ?? throw new System.ArgumentNullException(nameof(httpClientFactory));
            this.idChecker = idChecker;
        }

        public async Task<byte[]> GetUserAvatarBytes(string identity, string displayName, string accessToken, PhotoSize photoSize, System.Threading.CancellationToken cancellationToken)
        {
            if (!this.idChecker.IsEnterpriseSkypeUser(identity))
            {
                this.logger.Warning("Won't retrieve Avatar for " + this.obfuscator.Obfuscate(identity, ObfuscationTag.Identity) + ": not a Teams user.");
                return null;
            }

            string encodedIdentity = HttpUtility.UrlEncode(identity);
            var avatarUriString = string.Format(this.config.TeamsAvatarRetrievalPath, encodedIdentity);
            // The formatted path is resolved against MiddleTierServiceUri by standard relative-URI
            // rules, so a template starting with '/' replaces any path on the base URI.
            var relativeUri = new Uri(avatarUriString, UriKind.Relative);
            var absoluteUri = new Uri(this.config.MiddleTierServiceUri, relativeUri);
            var uriBuilder = new UriBuilder(absoluteUri);

            var encodedDisplayName = HttpUtility.UrlEncode(displayName);

            uriBuilder.Query = string.Format(this.config.TeamsAvatarRetrievalQuery, encodedDisplayName, photoSize);

            var request = new HttpRequestMessage(HttpMethod.Get, uriBuilder.Uri);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            HttpResponseMessage response;
            // Sending and the status check share one catch, while decoding gets its own, so the
            // log shows which stage failed.
            try
            {
                response = await this.outgoingHttpOperationMeasurer.MeasureAsync(
                    async () => await this.httpClient.SendAsync(request, cancellationToken), "GetUserAvatar").ConfigureAwait(false);
                await response.EnsureSuccessStatusCodeExtended().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                this.logger.Error(e, "Error occurred while retrieving Teams avatar for " + this.obfuscator.Obfuscate(identity, ObfuscationTag.Identity) + ": " + e.Message);
                return null;
            }

            try
            {
                // The body is Base64 text. Invalid text throws FormatException, which the catch
                // below logs before returning null.
                return Convert.FromBase64String(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            }
            catch (Exception e)
            {
                this.logger.Error(e, "Error occurred decoding Teams avatar for " + this.obfuscator.Obfuscate(identity, ObfuscationTag.Identity) + ": " + e.Message);
                return null;
            }
        }
        
        public static IEnumerable<PiiFilter<Uri>> GetPiiUriFilters(IObfuscator obfuscator)
        {
            yield return new PiiFilter<Uri>
            {
                MatchableSubstring = string.Empty,
                MatchEvaluator = uri => ObfuscateRequestUri(uri.ToString(), obfuscator),
            };
        }

        /// <summary>
        /// Requires "users", "profilepicture" and "displayName" all to be present (case-sensitive)
        /// and the URI to be absolute; anything else comes back unchanged. The segment after
        /// "users/" is masked first, the same way as in the profile client. Then the text between
        /// "displayName=" and "&amp;size=" is masked.
        /// </summary>
        private static string ObfuscateRequestUri(string uriString, IObfuscator obfuscator)
        {
            if (!uriString.Contains("users") || !uriString.Contains("profilepicture") || !uriString.Contains("displayName"))
            {
                return uriString;
            }

            Uri requestUri;
            if (Uri.TryCreate(uriString, UriKind.Absolute, out requestUri))
            {
                // The URI being requested here is written using forward slashes, so we need forward slashes here too.
                string userIdSegment = requestUri.Segments.SkipWhile(segment => !segment.Equals("users/")).ElementAtOrDefault(1);

                if (userIdSegment != null)
                {
                    // The id is the only segment that might be obfuscated upstream. We'll remove it temporarily, and add
                    // the obfuscated segment back in its place.
                    string userId = userIdSegment.TrimEnd('/');
                    requestUri = new Uri(requestUri.ToString().Replace(userId, obfuscator.Obfuscate(userId, ObfuscationTag.Identity)));
                }
                // position lands just past "displayName=". If that text starts at index 100,
                // position is 112; with "&size=" at 115, the name is the three characters from 112
                // to 114.
                int position = requestUri.ToString().IndexOf("displayName=", StringComparison.OrdinalIgnoreCase) + "displayName=".Length;
                int sizePosition = requestUri.ToString().IndexOf("&size=", StringComparison.OrdinalIgnoreCase);

                // Also covers a missing "&size=" (index -1) and an empty name. With an empty name
                // both positions are equal, and Replace would be handed an empty string, which
                // throws.
                if (sizePosition <= position)
                {
                    return requestUri.ToString();
                }

                string displayName = requestUri.ToString().Substring(position, sizePosition - position);

                return requestUri.ToString().Replace(displayName, obfuscator.Obfuscate(displayName, ObfuscationTag.Identity));
            }

            return uriString;
        }

        /// <summary>
        /// Two filters keyed by JSONPath-style strings: the first element of a top-level array, and
        /// the first element of a "value" array.
        /// </summary>
        public static IEnumerable<JsonPiiFilter> GetPiiJsonBodyFilters(IObfuscator obfuscator)
        {
            // To extract displayname in identity set for calls
            yield return new JsonPiiFilter
            {
                MatchableSubstring = "$[0]",
                MatchEvaluator = JsonPiiFilter.CreateMatchEvaluator(token => ObfuscateUserNameOnOutgoingCall(token, obfuscator)),
            };

            // To extract displayname in identity set for meetings
            yield return new JsonPiiFilter
            {
                MatchableSubstring = "$.value[0]",
                MatchEvaluator = JsonPiiFilter.CreateMatchEvaluator(token => ObfuscateMiddleTierResponseValueField(token, obfuscator)),
            };
        }

        /// <summary>
        /// For an object, each primitive (JValue) property is replaced by its masked form, and each
        /// member of an array property is replaced the same way. The rewritten object is then
        /// serialized back. Tokens that are not objects are returned as their text.
        /// </summary>
        private static string ObfuscateMiddleTierResponseValueField(JToken token, IObfuscator obfuscator)
        {
            if (token is JObject jsonObject)
            {
                foreach (var property in jsonObject.Properties())
                {
                    if (property.Value is JValue jValue)
                    {
                        property.Value = new JValue(obfuscator.Obfuscate(jValue, ObfuscationTag.Identity));
                    }
                    else if (property.Value is JArray jArray)
                    {
                        // ToList copies the members first, so replacing them does not disturb the
                        // iteration.
                        foreach (var member in jArray.ToList())
                        {
                            member.Replace(new JValue(obfuscator.Obfuscate(member, ObfuscationTag.Identity)));
                        }
                    }
                    else if (property.Value != null)
                    {
                        foreach (var member in property.Value.Values<JProperty>())
                        {
                            member.Value.Replace(new JValue(obfuscator.Obfuscate(property.Value, ObfuscationTag.Identity)));
                        }
                    }
                }

                return JsonConvert.SerializeObject(jsonObject);
            }

            return token.ToString();
        }

        /// <summary>
        /// Names of headers whose values are masked as secrets. Adding a name here adds a filter in
        /// GetPiiHeaderFilters.
        /// </summary>
        private static readonly string[] RedactableHeaderKeys = {
            "Authorization",
        };

        /// <summary>
        /// Builds one filter per key. All values of the header are joined with commas and masked as
        /// one string with the Secret tag.
        /// </summary>
        public static IEnumerable<PiiFilter<IEnumerable<string>>> GetPiiHeaderFilters(IObfuscator obfuscator)
        {
            return RedactableHeaderKeys.Select(key =>
                new PiiFilter<IEnumerable<string>>
                {
                    MatchableSubstring = key,
                    MatchEvaluator = headerValues => obfuscator.Obfuscate(string.Join(",", headerValues), ObfuscationTag.Secret),
                });
        }

        /// <summary>
        /// A string token is masked as an identity. When Value&lt;string&gt;() gives null, the
        /// token's text is returned unchanged.
        /// </summary>
        private static string ObfuscateUserNameOnOutgoingCall(JToken token, IObfuscator obfuscator)
        {
            string extractedMri = token.Value<string>();
            if (extractedMri != null)
            {
                    return obfuscator.Obfuscate(extractedMri, ObfuscationTag.Identity);
            }

            return token.ToString();
        }
    }
}
