    /*
     * Builds a push notification request from an arbitrary payload plus event id, recipient,
     * filters and platform parameters, posts it to the push service, and maps the reply into a
     * NotificationResult. SendPushNotificationAsync checks the Enabled switch first.
     * CreatePushRequest then base64-encodes the payload, checks its size and assembles a JSON POST
     * to "v2/notify" under ServiceUri. The send runs through the measurer so it is timed under one
     * operation name. The HttpClient from the factory belongs to this instance and is released in
     * Dispose.
     */
    namespace Microsoft.Skype.CallingApps.ServiceClients.PushService
    {
        using System;
        using System.Linq;
        using System.Net.Http;
        using System.Net.Http.Headers;
        using System.Threading;
        using System.Threading.Tasks;

        using Microsoft.Skype.CallingApps.Logging;
        using Microsoft.Skype.CallingApps.ServiceClients.HttpClient;
        using Microsoft.Skype.CallingApps.ServiceClients.PushService.DTO;

        using Newtonsoft.Json;

        /// <summary>
        /// Client to interact with Push service.
        /// </summary>
        /// <typeparam name="TConfig">Type of configuration.</typeparam>
        public class PushService<TConfig> : IPushService, IDisposable
            where TConfig : IPushServiceConfiguration
        {
            /// <summary>
            /// Default size limit for the generic payload is set as 62k.
            /// </summary>
            public const int MaxPayloadSize = 62 * 1024;
            /// <summary>
            /// CreatePushRequest falls back to these shared instances when the caller passes null,
            /// so the serialized request carries an empty filter list and an empty parameters
            /// object instead of nulls.
            /// </summary>
            private static readonly PushFilters EmptyPushFilters = new PushFilters();
            private static readonly PushParameters EmptyPushParameters = new PushParameters();
            private readonly HttpClient pushRequestHttpClient;
            private readonly IOutgoingHttpOperationMeasurer outgoingHttpOperationMeasurer;
            private readonly TConfig config;
            private readonly ILogger logger;

            /// <summary>
            /// Initializes a new instance of the <see cref="PushService{TConfig}" /> class.
            /// </summary>
            /// <param name="httpClientFactory">Creator of HttpClient to use for outgoing calls</param>
            /// <param name="outgoingHttpOperationMeasurer">Measurement logger for push service interaction</param>
            /// <param name="config">Configuration to use in PushService</param>
            /// <param name="logger">Logging service to emit logs from this client.</param>
            /// <exception cref="ArgumentNullException">Argument exception for any dependencies that are not provided.</exception>
            public PushService(
                IHttpClientFactory<PushService<TConfig>> httpClientFactory,
                IOutgoingHttpOperationMeasurer outgoingHttpOperationMeasurer,
                TConfig config,
                ILogger logger
            )
            {
                // TConfig is constrained only to an interface, so it may be a value type, and the
                // ?? throw pattern used for the other arguments does not compile for it; an
                // explicit comparison is used instead.
                if (config == null)
                {
                    throw new ArgumentNullException(nameof(config));
                }

                this.outgoingHttpOperationMeasurer = outgoingHttpOperationMeasurer ?? throw new ArgumentNullException(nameof(outgoingHttpOperationMeasurer));
                this.config = config;
                this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
                this.pushRequestHttpClient = httpClientFactory?.GetClient() ?? throw new ArgumentNullException(nameof(httpClientFactory));
            }

            /// <summary>
            /// Send push notification.
            /// </summary>
            /// <param name="pushEvent">Event ID</param>
            /// <param name="recipientSkypeId">SkypeId of the recipient.</param>
            /// <param name="genericPayload">generic payload</param>
            /// <param name="filters">Device filters for push notification.</param>
            /// <param name="parameters">Push parameters for different platforms.</param>
            /// <param name="waitForDelivery">Whether to wait for push ACK</param>
            /// <param name="cancellationToken">Cancellation token (optional)</param>
            /// <returns>Task with notification result.</returns>
            public async Task<NotificationResult> SendPushNotificationAsync(uint pushEvent, string recipientSkypeId, object genericPayload = null, PushFilters filters = null, PushParameters parameters = null, bool waitForDelivery = false, CancellationToken cancellationToken = default(CancellationToken))
            {
                // When disabled, the method returns a zero count with an empty disposition array
                // and never builds the request, so even an oversized payload does not throw in
                // this state.
                if (!this.config.Enabled)
                {
                    this.logger.Verbose("Push service interaction is disabled.");
                    return new NotificationResult
                    {
                        NotificationCount = 0,
                        Disposition = new TransportResult[0],
                    };
                }

                var request = CreatePushRequest(pushEvent, recipientSkypeId, genericPayload, filters, parameters, waitForDelivery);
                this.logger.Verbose("Posting the push request");
                int count = 0;
                TransportResult[] disposition = new TransportResult[0];
                // The send runs inside the measurer under the name "SendPushNotification"; the
                // cancellation token reaches SendAsync and the body read, but not the measurer.
                HttpResponseMessage result = await this.outgoingHttpOperationMeasurer.MeasureAsync(async () =>
                {
                    return await this.pushRequestHttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
                }, "SendPushNotification");
                await result.EnsureSuccessStatusCodeExtended();

                if (result.Content != null)
                {
                    var response = await result.Content.ReadAsAsync<NotificationResponse>(cancellationToken).ConfigureAwait(false);
                    // A body that deserializes to null leaves count at 0 and disposition as the
                    // empty array set above, so callers never see null for either field.
                    count = response?.NotificationCount ?? 0;
                    if (response?.Disposition != null)
                    {
                        // Each wire item is copied field by field into the public TransportResult
                        // type, so the returned result holds no NotificationResponse items.
                        disposition = response.Disposition.Select(t => new TransportResult { RegistrationId = t.RegistrationId, Path = t.Path, Message = t.Message, Delivered = t.Delivered }).ToArray();
                    }

                    this.logger.Verbose($"Posting a push to was successful. Notification count: {count}.");
                }
                else
                {
                    this.logger.Error("No response was obtained when posting a push.");
                }

                return new NotificationResult
                {
                    NotificationCount = count,
                    Disposition = disposition,
                };
            }

            private HttpRequestMessage CreatePushRequest(uint pushEvent, string recipientSkypeId, object genericPayload, PushFilters filters, PushParameters parameters, bool waitForDelivery)
            {
                filters = filters ?? EmptyPushFilters;
                parameters = parameters ?? EmptyPushParameters;
                // The limit applies to the base64 text, not the raw JSON. Base64 gives 4
                // characters per 3 bytes, so the 62 * 1024 = 63488 character limit admits at most
                // 47616 bytes of UTF-8 JSON. A null payload serializes as the 4-byte text null,
                // which becomes 8 characters.
                var payload = MakePushPayloadString(genericPayload);
                if (payload.Length > MaxPayloadSize)
                {
                    this.logger.Warning($"Generic payload size {payload.Length} is greater than the limit {MaxPayloadSize}");
                    throw new PushServiceException(
                        PushServiceErrors.PayloadTooLarge.Item1,
                        PushServiceErrors.PayloadTooLarge.Item2);
                }

                var payloadApi = new NotificationRequest
                {
                    EventId = pushEvent,
                    SkypeId = recipientSkypeId,
                    Filters = filters,
                    Parameters = parameters,
                    Generic = payload,
                    WaitForDelivery = waitForDelivery,
                };

                var requestUri = new Uri(this.config.ServiceUri, "v2/notify");
                var requestContent = new StringContent(JsonConvert.SerializeObject(payloadApi));
                // StringContent defaults to text/plain with a charset, so the content type is
                // replaced with application/json; the body stays UTF-8.
                requestContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");

                return new HttpRequestMessage(HttpMethod.Post, requestUri)
                {
                    Content = requestContent,
                };
            }

            /// <summary>
            /// Disposes the HttpClient obtained in the constructor; any send on this instance
            /// afterwards fails with ObjectDisposedException.
            /// </summary>
            public void Dispose()
            {
                this.pushRequestHttpClient.Dispose();
            }

            /// <summary>
            /// Serializes with default Json.NET settings, encodes the text as UTF-8 and returns it
            /// as base64; CreatePushRequest compares the length of this string against
            /// MaxPayloadSize.
            /// </summary>
            public static string MakePushPayloadString(object payload)
            {
                string jsonPayload = JsonConvert.SerializeObject(payload);
                return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(jsonPayload));
            }
        }
    }
