    namespace Microsoft.Skype.CallingApps.ServiceClients.SkypeConsumerAvatar
    {
        using System;
        using System.Collections.Generic;
        using System.Diagnostics;
        using System.Diagnostics.CodeAnalysis;
        using System.Linq;
        using System.Net.Http;
        using System.Net.Http.Headers;
        using System.Text.RegularExpressions;
        using System.Threading;
        using System.Threading.Tasks;
        using System.Web;

        using Microsoft.Skype.CallingApps.Logging;
        using Microsoft.Skype.CallingApps.Logging.Obfuscation;
        using Microsoft.Skype.CallingApps.ServiceClients.HttpClient;

        /// <summary>
        /// Client to interact with Skype Consumer Avatar service.
        /// </summary>
        /// <typeparam name="TConfig">Type of configuration</typeparam>
        public class SkypeConsumerAvatarClient<TConfig> : ISkypeConsumerAvatarClient
            where TConfig : ISkypeConsumerAvatarConfig
        {
            /// <summary>
            /// This value is added to Accept header for all HTTP requests to Skype Consumer avatar service
            /// </summary>
            public const string AcceptMediaType = "image/jpeg";

            /// <summary>
            /// Header name for passing Skype name requesting avatar
            /// </summary>
            public const string SkypeCallerHeaderName = "X-Skype-Caller";

            /// <summary>
            /// Header name for CorrelationId
            /// </summary>
            public const string SkypeRequestIdHeaderName = "X-Skype-Request-Id";
            /// <summary>
            /// The client comes from the factory and is shared by every call; this class never
            /// disposes it.
            /// </summary>
            private readonly HttpClient httpClient;
            private readonly ILogger logger;
            private readonly IOutgoingHttpOperationMeasurer outgoingHttpOperationMeasurer;
            private readonly IObfuscator obfuscator;
            private readonly TConfig config;
            private readonly Regex skypeUserNameRegex;
            private const string AvatarRetrievalPath = "v1/avatars/{0}/public";
            private const string AvatarRetrievalQuery = "size={0}";

            /// <summary>
            /// Initializes a new instance of the <see cref="SkypeConsumerAvatarClient{TConfig}"/> class.
            /// </summary>
            /// <param name="httpClientFactory">Creator of HttpClient to use for outgoing calls</param>
            /// <param name="outgoingHttpOperationMeasurer">Measurement logger for push service interaction</param>
            /// <param name="config">Configuration to use in this client</param>
            /// <param name="logger">Logging service to emit logs from this client</param>
            /// <param name="obfuscator">Obfuscator for PII</param>
            public SkypeConsumerAvatarClient(
                IHttpClientFactory<SkypeConsumerAvatarClient<TConfig>> httpClientFactory,
                IOutgoingHttpOperationMeasurer outgoingHttpOperationMeasurer,
                TConfig config,
                ILogger logger,
                IObfuscator obfuscator)
            {
                this.outgoingHttpOperationMeasurer = outgoingHttpOperationMeasurer ?? throw new ArgumentNullException(nameof(outgoingHttpOperationMeasurer));
                this.obfuscator = obfuscator;
                this.logger = logger;
                this.config = config;
                this.httpClient = httpClientFactory?.GetClient() ?? throw new ArgumentNullException(nameof(httpClientFactory));
                // Only identities with the "8:" prefix count as Skype names; everything after the
                // prefix, even an empty rest, becomes the skypename group.
                this.skypeUserNameRegex = new Regex(@"^(?<type>8:)(?<skypename>.*)", RegexOptions.Compiled);
            }

            /// <inheritdoc />
            public async Task<byte[]> GetUserAvatarBytes(string identity, PhotoSize photoSize, CancellationToken cancellationToken)
            {
                // A null identity makes Match throw here, before the try block, so it reaches the
                // caller instead of becoming a null result.
                var skypeMatch = this.skypeUserNameRegex.Match(identity);
                if (!skypeMatch.Success)
                {
                    // Non-Skype identities are not an error: the caller gets null, the same as for
                    // a failed fetch.
                    this.logger.Warning("Requested Skype Consumer avatar for not a skype name. Identity:" + this.obfuscator.Obfuscate(identity, ObfuscationTag.Pid) + ". Ignored");
                    return null;
                }

                string skypeName = skypeMatch.Groups["skypename"].Value;
                this.logger.Verbose("Requesting Skype Consumer avatar for skypename: " + this.obfuscator.Obfuscate(skypeName, ObfuscationTag.Pid));

                // Path and Query replace whatever the configured base URI had, so only its scheme,
                // host and port are kept. For a Skype name of "a b" and a photo size named Large,
                // the request goes to "v1/avatars/a+b/public?size=large".
                var uriBuilder = new UriBuilder(this.config.AvatarImageServiceUri)
                {
                    Path = string.Format(AvatarRetrievalPath, HttpUtility.UrlEncode(skypeName)),
                    Query = string.Format(AvatarRetrievalQuery, photoSize.ToString().ToLowerInvariant())
                };

                var request = new HttpRequestMessage(HttpMethod.Get, uriBuilder.Uri);

                request.Headers.Accept.ParseAdd(AcceptMediaType);
                request.Headers.Add(SkypeCallerHeaderName, this.config.CallerIdentity);
                // The ambient activity id is sent as the request id, so it is all zeros when no
                // activity has been set.
                request.Headers.Add(SkypeRequestIdHeaderName, Trace.CorrelationManager.ActivityId.ToString());

                // Every failure, including a non-success status and cancellation, is logged and
                // turned into a null result, so callers cannot tell "no avatar" from "service
                // failed".
                try
                {
                    var response = await this.outgoingHttpOperationMeasurer.MeasureAsync(
                        async () =>
                        {
                            return await this.httpClient.SendAsync(request, cancellationToken);
                        }, "GetUserAvatar");

                    await response.EnsureSuccessStatusCodeExtended();
                    return await response.Content.ReadAsByteArrayAsync();
                }
                catch (TaskCanceledException tce)
                {
                    // Cancellation is logged at Verbose only, since a timeout or a caller cancel
                    // is expected and should not raise errors.
                    this.logger.Verbose("Task cancelled while retrieving Skype Consumer avatar for " + this.obfuscator.Obfuscate(identity, ObfuscationTag.Pid) + ": " + tce.Message);
                    return null;
                }
                catch (Exception e)
                {
                    this.logger.Error(e, "Error occurred while retrieving Skype Consumer avatar for " + this.obfuscator.Obfuscate(identity, ObfuscationTag.Pid) + ": " + e.Message);
                    return null;
                }
            }

            /// <summary>
            /// Gets PII uri filters specific for the client
            /// This filter will take encrypted in path user name and obfuscate it
            /// </summary>
            /// <param name="obfuscator">Obfuscator </param>
            /// <returns>Filters for obfuscating PII</returns>
            [SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1202:Elements should be ordered by access", Justification = "Public is needed here, it is called outside of the assembly.")]
            public static IEnumerable<PiiFilter<Uri>> GetPiiUriFilters(IObfuscator obfuscator)
            {
                yield return new PiiFilter<Uri>()
                {
                    MatchableSubstring = string.Empty,
                    MatchEvaluator = (uri) =>
                                     {
                                         return ObfuscateRequestUri(uri, obfuscator);
                                     },
                };
            }

            private static string ObfuscateRequestUri(Uri uri, IObfuscator obfuscator)
            {
                if (!uri.AbsoluteUri.Contains("avatars"))
                {
                    return uri.ToString();
                }

                // Search for the next segment
                var encryptedName = uri.Segments.SkipWhile(segment => !segment.Equals("avatars/")).ElementAtOrDefault(1);
                if (encryptedName != null)
                {
                    var encryptedNameTrimmed = encryptedName.TrimEnd('/');
                    // Only the segment after "avatars/" is swapped, not the same text in the host or the query.
                    uri = new Uri(uri.ToString().Replace("/avatars/" + encryptedNameTrimmed, "/avatars/" + obfuscator.Obfuscate(encryptedNameTrimmed, ObfuscationTag.Pid)));
                }

                return uri.ToString();
            }
        }
    }
