namespace Microsoft.Skype.CallingApps.ServiceClients.ChatService
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Globalization;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.Skype.CallingApps.Logging;
    using Microsoft.Skype.CallingApps.Logging.Obfuscation;
    using Microsoft.Skype.CallingApps.ServiceClients.ChatService.DataModel;
    using Microsoft.Skype.CallingApps.ServiceClients.Healthcheck;
    using Microsoft.Skype.CallingApps.ServiceClients.HttpClient;
    using Microsoft.Skype.CallingApps.ServiceClients.Validation;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System.Web;
    using Microsoft.Skype.CallingApps.ServiceClients.TokenAuth;
    using System.Net.Http;
    using System.Text;

    /// <summary>
    /// Class which contains methods for calling chat service APIs.
    /// </summary>
    /// <typeparam name="TTokenManager">Type of token manager to be used for authenitcation token generation.</typeparam>
    public class ChatServiceClient<TTokenManager, TConfiguration> : IChatServiceClient<TConfiguration>, IHealthCheckable
        where TTokenManager : ITokenManager
        where TConfiguration : IChatServiceConfiguration
    {
        private static readonly string[] RedactableKeys = new string[]
        {
            "content",
            "transcription",
            "uri"
        };

        /// <summary>
        /// These keys are only added to the Teams body filters, on top of RedactableKeys.
        /// </summary>
        private static readonly string[] RedactableTeamsKeys = new string[]
        {
            "id",
            "creator",
            "properties"
        };

        /// <summary>
        /// Path to fetch conversations.
        /// </summary>
        internal const string BasePath = "v1/users/ME/conversations";

        /// <summary>
        /// Path template to get a group conversation.
        /// </summary>
        internal const string GetGroupPathTemplate = "v1/threads/{0}";

        /// <summary>
        /// Path template to send messages.
        /// </summary>
        internal const string SendMessagePathTemplate = "v1/users/ME/conversations/{0}/messages";

        /// <summary>
        /// Path template to update messages.
        /// </summary>
        internal const string GetOrUpdateMessagePathTemplate = "v1/users/ME/conversations/{0}/messages/{1}";

        /// <summary>
        /// Path template to annotate messages.
        /// </summary>
        internal const string MessagePropertiesPathTemplate = "v1/users/ME/conversations/{0}/messages/{1}/properties";

        /// <summary>
        /// Query string template to request conversations.
        /// </summary>
        internal const string GetConversationsQueryTemplate =
            "startTime={0}&pageSize=10&targetType={1}&view=msnp24Equivalent&";

        /// <summary>
        /// Query string template to request messages.
        /// </summary>
        internal const string GetMessagesQueryTemplate = "startTime={0}&pageSize=10&view=msnp24Equivalent";

        /// <summary>
        /// Query string template to request a Meeting Message.
        /// </summary>
        internal const string GetMeetingMessageQueryTemplate = "view=msnp24Equivalent|supportsMessageProperties";

        private readonly TTokenManager tokenManager;
        private readonly IOutgoingHttpOperationMeasurer outgoingHttpOperationMeasurer;
        private readonly System.Net.Http.HttpClient httpClient;
        private readonly IChatServiceConfiguration config;
        private readonly ILogger logger;
        private readonly IObfuscator obfuscator;
        private readonly IClock clock;
        /// <summary>
        /// This single Random instance is used only for client message ids. It is not shared across
        /// clients.
        /// </summary>
        private readonly Random random;

        /// <summary>
        /// Initializes a new instance of the <see cref="ChatServiceClient{TTokenManager, TConfiguration}" /> class.
        /// </summary>
        /// <param name="config">Chat service client configuration.</param>
        /// <param name="tokenManager">Token manager instance.</param>
        /// <param name="httpClientFactory">Http client factory.</param>
        /// <param name="outgoingHttpOperationMeasurer">Collection of methods for triggering telemetry events on HTTP operations.</param>
        /// <param name="logger">Logger instance.</param>
        /// <param name="obfuscator">Obfuscator instance.</param>
        /// <param name="clock">Clock instance.</param>
        public ChatServiceClient(
            IChatServiceConfiguration config,
            TTokenManager tokenManager,
            IHttpClientFactory<IChatServiceClient<TConfiguration>> httpClientFactory,
            IOutgoingHttpOperationMeasurer outgoingHttpOperationMeasurer,
            ILogger logger,
            IObfuscator obfuscator,
            IClock clock)
        {
            this.config = config ?? throw new ArgumentNullException(nameof(config));
            // Configuration is checked right after the null check. A bad ServiceUri, health path
            // or partner name therefore fails construction before any other argument is inspected.
            this.ValidateConfiguration();

            if (tokenManager == null)
            {
                throw new ArgumentNullException(nameof(tokenManager));
            }

            this.tokenManager = tokenManager;
            this.outgoingHttpOperationMeasurer = outgoingHttpOperationMeasurer ??
                throw new ArgumentNullException(nameof(outgoingHttpOperationMeasurer));

            // A null factory and a factory that returns no client both report httpClientFactory as
            // the bad argument.
            var client = httpClientFactory?.GetClient();
            if (client == null)
            {
                throw new ArgumentNullException(nameof(httpClientFactory));
            }

            this.httpClient = client;

            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.obfuscator = obfuscator ?? throw new ArgumentNullException(nameof(obfuscator));
            this.clock = clock ?? throw new ArgumentNullException(nameof(clock));

            this.random = new Random();
        }

        /// <summary>
        /// Notifies callee user about involvement of caller in a communication via chat service.
        /// It will use the user identity in the token request, and
        /// set the request's OnBehalfOf to be the supplied user identity. Callers
        /// of this method will have to ensure delegation of access is properly configured.
        /// </summary>
        /// <param name="notificationData">Information about the notification.</param>
        /// <param name="cancellationToken">A cancellation token to stop the operation.</param>
        /// <returns>A <see cref="Task"/> representing the asynchronous operation.</returns>
        public async Task<NotifyResponse> NotifyOnBehalf(
            NotificationData notificationData,
            CancellationToken cancellationToken = default)
        {
            // OnBehalfOf is dereferenced while logging and building headers, so it must also be
            // non-null.
            if (notificationData == null)
            {
                throw new ArgumentNullException(nameof(notificationData));
            }

            this.logger.Verbose(
                $"Sending chat message of type: {notificationData.MessageType}; on behalf of user: " +
                $"{this.obfuscator.Obfuscate(notificationData.OnBehalfOf.User, ObfuscationTag.ServiceIdentifiableIdentifier)}; to user: " +
                $"{this.obfuscator.Obfuscate(notificationData.UserTo, ObfuscationTag.ServiceIdentifiableIdentifier)}");

            string serializedBody = this.CreateSerializedChatServiceData(notificationData);
            var request = new HttpRequestMessage(
                HttpMethod.Post,
                new Uri(this.config.ServiceUri, string.Format(SendMessagePathTemplate, HttpUtility.UrlEncode(notificationData.UserTo))))
            {
                Content = new StringContent(serializedBody, Encoding.UTF8, "application/json")
            };

            await this.AddCommonHeaders(request);
            AddOnBehalfOfHeader(notificationData.OnBehalfOf, request);

            var response = await this.outgoingHttpOperationMeasurer.MeasureAsync(
                async () => await this.httpClient.SendAsync(request, cancellationToken),
                nameof(this.NotifyOnBehalf));
            // A failure status throws here, before any attempt to read the message id.
            await response.EnsureSuccessStatusCodeExtended();

            try
            {
                // The sent message id is taken from the last path segment of the Location header.
                // For example, ".../messages/1234" gives 1234. If the header is missing or the
                // segment is not a number, the exception is swallowed and the response carries a
                // null id, so a successful send never throws here.
                return new NotifyResponse(long.Parse(response.Headers.Location.AbsolutePath.Split('/').Last()));
            }
            catch(Exception)
            {
                return new NotifyResponse(null);
            }
        }

        /// <summary>
        /// Updates the content of a message notification that was previously delivered to
        /// the target thread or user via the chat service.
        /// It will use the user identity in the token request, and
        /// set the request's OnBehalfOf to be the supplied user identity. Callers
        /// of this method will have to ensure delegation of access is properly configured.
        /// </summary>
        /// <param name="notificationData">Information about the notification.</param>
        /// <param name="cancellationToken">A cancellation token to stop the operation.</param>
        /// <returns>A <see cref="Task"/> representing the asynchronous operation.</returns>
        public async Task<NotifyResponse> UpdateNotificationOnBehalf(
            NotificationData notificationData,
            CancellationToken cancellationToken = default)
        {
            if (notificationData == null)
            {
                throw new ArgumentNullException(nameof(notificationData));
            }

            // The message id is part of the PUT path, so an update cannot be built without it.
            if (!notificationData.MessageId.HasValue)
            {
                throw new ArgumentNullException(nameof(notificationData.MessageId));
            }

            this.logger.Verbose(
                $"Updating chat message ({notificationData.MessageId}) of type: {notificationData.MessageType}; on behalf of user: " +
                $"{this.obfuscator.Obfuscate(notificationData.OnBehalfOf, ObfuscationTag.ServiceIdentifiableIdentifier)}; to user: " +
                $"{this.obfuscator.Obfuscate(notificationData.UserTo, ObfuscationTag.ServiceIdentifiableIdentifier)}");

            string serializedBody = this.CreateSerializedChatServiceData(notificationData);
            var request = new HttpRequestMessage(
                HttpMethod.Put,
                new Uri(
                    this.config.ServiceUri,
                    string.Format(
                        GetOrUpdateMessagePathTemplate,
                        HttpUtility.UrlEncode(notificationData.UserTo),
                        notificationData.MessageId)))
            {
                Content = new StringContent(serializedBody, Encoding.UTF8, "application/json")
            };

            await this.AddCommonHeaders(request);
            AddOnBehalfOfHeader(notificationData.OnBehalfOf, request);

            var response = await this.outgoingHttpOperationMeasurer.MeasureAsync(
                async () => await this.httpClient.SendAsync(request, cancellationToken),
                nameof(this.UpdateNotificationOnBehalf));
            await response.EnsureSuccessStatusCodeExtended();

            // The caller's own id is echoed back. The response body and headers are not read.
            return new NotifyResponse(notificationData.MessageId);
        }

        /// <summary>
        /// Retrieves a meeting (uses the consumer 'GetConversations' behavior).
        /// The conversation to retrieve is identified by the specified threadId.
        /// </summary>
        /// <param name="threadId">Conversation identifier.</param>
        /// <param name="messageId">Message identifier.</param>
        /// <param name="onBehalfOf">OnBehalfOf data.</param>
        /// <param name="cancellationToken">A cancellation token to stop the operation.</param>
        /// <returns>A <see cref="Task"/> representing the asynchronous operation.</returns>
        /// <exception cref="ArgumentException">When <see cref="threadId"/> is null or empty.</exception>
        /// <exception cref="ArgumentException">When <see cref="messageId"/> is null or empty.</exception>
        public async Task<DataModel.Meeting> GetMeetingOnBehalf(
            string threadId,
            string messageId,
            OnBehalfOfData onBehalfOf,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrEmpty(threadId))
            {
                throw new ArgumentException(nameof(threadId));
            }

            if (string.IsNullOrEmpty(messageId))
            {
                throw new ArgumentException(nameof(messageId));
            }

            this.logger.Verbose($"Getting chat message {messageId}");

            // UriBuilder replaces the path of ServiceUri, so any path on the configured base URI
            // is not kept, unlike the new Uri(base, relative) form used when sending.
            var uriBuilder = new UriBuilder(this.config.ServiceUri)
            {
                Path = string.Format(GetOrUpdateMessagePathTemplate, HttpUtility.UrlEncode(threadId), HttpUtility.UrlEncode(messageId)),
                Query = GetMeetingMessageQueryTemplate
            };

            var request = new HttpRequestMessage(HttpMethod.Get, uriBuilder.Uri.AbsoluteUri);

            await this.AddCommonHeaders(request);
            AddOnBehalfOfHeader(onBehalfOf, request);

            var response = await this.outgoingHttpOperationMeasurer.MeasureAsync(
                async () => await this.httpClient.SendAsync(request, cancellationToken),
                nameof(this.GetMeetingOnBehalf));
            await response.EnsureSuccessStatusCodeExtended();

            var meeting = JsonConvert.DeserializeObject<MeetingMessage>(await response.Content.ReadAsStringAsync());
            // The service nests the meeting details as a JSON string inside the message
            // properties, so they are parsed a second time into the Meeting model.
            var jToken = JToken.Parse(meeting.MeetingMessageProperties.MeetingJson);
            var meetingDetails = jToken.ToObject<DataModel.Meeting>();
            this.logger.Verbose($"Successfully retrieved meeting message: {messageId}");
            return meetingDetails;
        }

        private string CreateSerializedChatServiceData(NotificationData notificationData)
        {
            var serviceData = new ChatServiceData
            {
                AmsReferences = notificationData.AmsReferences,
                ClientMessageId = this.GenerateRandomClientMessageId(),
                MessageType = notificationData.MessageType.ToString(),
                ContentType = notificationData.ContentType,
                ComposeTime = this.clock.CurrentUtcTime.ToString(CultureInfo.InvariantCulture),
                Content = notificationData.Message
            };

            return JsonConvert.SerializeObject(serviceData);
        }

        private string GenerateRandomClientMessageId()
        {
            // Eight random bytes become an unsigned 64-bit number written in decimal, so the id is
            // 1 to 20 digits long. A new one is made per request, so an update does not reuse the
            // client id of the original send.
            byte[] randomBytes = new byte[8];
            lock (this.random)
            {
                this.random.NextBytes(randomBytes);
            }

            return BitConverter.ToUInt64(randomBytes, 0).ToString();
        }

        private async Task AddCommonHeaders(HttpRequestMessage request)
        {
            await this.AddAuthenticationHeader(request);
            request.Headers.Add("OriginService", "partnerName=" + this.config.PartnerName);
            // ContextId carries the current UTC ticks. Two requests in the same tick get the same
            // value.
            request.Headers.Add("ContextId", $@"tcid={this.clock.CurrentUtcTime.Ticks}");
        }

        private async Task AddAuthenticationHeader(HttpRequestMessage request)
        {
            // When bypass is configured, no Authentication header is added at all, and the token
            // manager is not called.
            if (this.config.BypassMsaAuthentication)
            {
                return;
            }

            Token token = await this.tokenManager.Get();
            request.Headers.Add("Authentication", "accessToken=" + token.AccessToken);
        }

        private static void AddOnBehalfOfHeader(OnBehalfOfData onBehalfOf, HttpRequestMessage request)
        {
            request.Headers.Add("OnBehalfOf", onBehalfOf.User);
            // The proof header is optional and is only sent when a non-blank token is supplied.
            // OnBehalfOf itself is always sent, so onBehalfOf must not be null.
            if (!string.IsNullOrWhiteSpace(onBehalfOf.Token))
            {
                request.Headers.Add("OnBehalfOfProof", "skypetoken=" + onBehalfOf.Token);
            }
        }

        /// <summary>
        /// Adds an annotation to an an already delivered message.
        /// It will use the user identity in the token request, and
        /// set the request's OnBehalfOf to be the supplied user identity. Callers
        /// of this method will have to ensure delegation of access is properly configured.
        /// </summary>
        /// <param name="annotationData">Information about the annotation.</param>
        /// <param name="cancellationToken">A cancellation token to stop the operation.</param>
        /// <returns>A <see cref="Task"/> representing the asynchronous operation.</returns>
        public async Task AnnotateOnBehalf(AnnotationData annotationData, CancellationToken cancellationToken = default)
        {
            if (annotationData == null)
            {
                throw new ArgumentNullException(nameof(annotationData));
            }

            this.logger.Verbose(
                $"Sending annotation message with property: {annotationData.AnnotationProperty} for message id: " +
                $"{annotationData.MessageId}; on behalf of user: " +
                $"{this.obfuscator.Obfuscate(annotationData.OnBehalfOf, ObfuscationTag.ServiceIdentifiableIdentifier)}; to user: " +
                $"{this.obfuscator.Obfuscate(annotationData.UserTo, ObfuscationTag.ServiceIdentifiableIdentifier)}");

            // The body holds a single property, keyed by the annotation name that is also sent in
            // the "name" query parameter.
            var annotationBody = new Dictionary<string, string> {
                { annotationData.AnnotationProperty, annotationData.AnnotationValue },
            };
            var uriBuilder = new UriBuilder(this.config.ServiceUri)
            {
                Path = string.Format(
                    MessagePropertiesPathTemplate,
                    HttpUtility.UrlEncode(annotationData.UserTo),
                    annotationData.MessageId),
                Query = $"name={HttpUtility.UrlEncode(annotationData.AnnotationProperty)}"
            };

            string serializedBody = JsonConvert.SerializeObject(annotationBody);
            var request = new HttpRequestMessage(HttpMethod.Put, uriBuilder.Uri.AbsoluteUri)
            {
                Content = new StringContent(serializedBody, Encoding.UTF8, "application/json")
            };

            await this.AddCommonHeaders(request);
            AddOnBehalfOfHeader(annotationData.OnBehalfOf, request);

            var response = await this.outgoingHttpOperationMeasurer.MeasureAsync(
                async () => await this.httpClient.SendAsync(request, cancellationToken),
                nameof(this.AnnotateOnBehalf));
            await response.EnsureSuccessStatusCodeExtended();
        }

        /// <summary>
        /// Retrieves all available conversations from callee user's inbox via chat service.
        /// A valid userId needs to be specified in the request, and the claims user needs to
        /// have built an access token to invoke this method.
        /// </summary>
        /// <param name="stopAfterConversationsCountRetrieved">Amount of conversations that will stop the retrieval.</param>
        /// <param name="cancellationToken">A cancellation token to stop the operation.</param>
        /// <returns>A <see cref="Task"/> representing the asynchronous operation.</returns>
        public async Task<IEnumerable<Conversation>> GetConversations(
            int stopAfterConversationsCountRetrieved,
            CancellationToken cancellationToken = default)
        {
            this.logger.Verbose(
                $"Retrieving conversations for current user, maxConversationsToRetrieve: {stopAfterConversationsCountRetrieved}");

            // The start time comes from the clock, which bounds the listing at the moment of the
            // call. The same value is reused for every page.
            ulong startTime = this.clock.CurrentUtcTime.ToChatServiceTime();

            var uriBuilder = new UriBuilder(this.config.ServiceUri)
            {
                Path = BasePath,
                Query = string.Format(GetConversationsQueryTemplate, startTime, HttpUtility.UrlEncode("Skype|Thread"))
            };

            var conversations = new List<Conversation>();
            string registrationToken = null;
            Uri url = uriBuilder.Uri;
            ConversationsCollection conversationsResponse;
            do
            {
                var request = await this.CreateRequestWithSkypeToken(HttpMethod.Get, url, registrationToken);

                var response = await this.outgoingHttpOperationMeasurer.MeasureAsync(
                    async () => await this.httpClient.SendAsync(request, cancellationToken),
                    nameof(this.GetConversations));

                await response.EnsureSuccessStatusCodeExtended();

                conversationsResponse =
                    JsonConvert.DeserializeObject<ConversationsCollection>(await response.Content.ReadAsStringAsync());
                conversations.AddRange(conversationsResponse.Conversations);

                // The limit is checked only after a whole page has been added, so the result can
                // exceed it. With the page size of 10 and a limit of 15, two pages are read and 20
                // conversations are returned. A limit of zero or less still performs one request.
                if (conversations.Count >= stopAfterConversationsCountRetrieved)
                {
                    break;
                }

                // The token from this response replaces the cookie on the next request (see
                // CreateRequestWithSkypeToken). This happens only after the limit check, because a
                // finished loop needs no further token.
                registrationToken = ExtractRegistrationToken(response);
                // The backward link gets the original startTime added when its query lacks one, so
                // every page stays anchored to the same start. A null link ends the loop through
                // the while condition.
                Uri nextLink = GetUriWithStartTimeParameter(conversationsResponse.Metadata.BackwardLink, startTime);
                // Stops when the service returns the link that was just fetched, since following
                // it would repeat the same page forever.
                if (nextLink == url)
                {
                    break;
                }

                url = nextLink;
            } while ((url != null) && url.IsAbsoluteUri);

            this.logger.Verbose($"Successfully retrieved conversations for current user. Count: {conversations.Count}");

            return conversations;
        }

        /// <summary>
        /// Retrieves messages for that conversation from callee user's inbox via chat service.
        /// The conversation to retrieve is identified by the specified conversationId.
        /// A valid conversationId needs to be specified in the request, and the claims user needs to
        /// have built an access token to invoke this method.
        /// </summary>
        /// <param name="conversationId">Conversation identifier.</param>
        /// <param name="fromTime">Starting time from where to start fetching messages.</param>
        /// <param name="cancellationToken">A cancellation token to stop the operation.</param>
        /// <returns>A <see cref="Task"/> representing the asynchronous operation.</returns>
        public async Task<IEnumerable<Message>> GetMessages(
            string conversationId,
            DateTime fromTime,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(conversationId))
            {
                throw new ArgumentException(
                    $"Parameter {nameof(conversationId)} cannot be null or empty",
                    nameof(conversationId));
            }

            this.logger.Verbose(
                $"Retrieving messages for current user, conversationId: " +
                $"{this.obfuscator.Obfuscate(conversationId, ObfuscationTag.ServiceIdentifiableIdentifier)}; fromTime: {fromTime}");

            ulong startTime = fromTime.ToChatServiceTime();
            var uriBuilder = new UriBuilder(this.config.ServiceUri)
            {
                Path = string.Format(SendMessagePathTemplate, HttpUtility.UrlEncode(conversationId)),
                Query = string.Format(GetMessagesQueryTemplate, startTime)
            };

            var messages = new List<Message>();
            string registrationToken = null;
            Uri url = uriBuilder.Uri;
            MessagesCollection messagesResponse;
            do
            {
                var request = await this.CreateRequestWithSkypeToken(HttpMethod.Get, url, registrationToken);

                var response = await this.outgoingHttpOperationMeasurer.MeasureAsync(
                    async () => await this.httpClient.SendAsync(request, cancellationToken),
                    nameof(this.GetMessages));

                await response.EnsureSuccessStatusCodeExtended();

                messagesResponse =
                    JsonConvert.DeserializeObject<MessagesCollection>(await response.Content.ReadAsStringAsync());
                messages.AddRange(messagesResponse.Messages);

                // Paging here has no count limit. It runs until the backward link is null,
                // relative, or equal to the current URL.
                registrationToken = ExtractRegistrationToken(response);
                Uri nextLink = GetUriWithStartTimeParameter(messagesResponse.Metadata.BackwardLink, startTime);
                if (nextLink == url)
                {
                    break;
                }

                url = nextLink;
            } while ((url != null) && url.IsAbsoluteUri);

            this.logger.Verbose(
                $"Successfully retrieved messages for current user. Count: {messages.Count}; fromTime: {fromTime}");

            return messages;
        }

        /// <summary>
        /// Retrieves information about a thread group. The group to retrieve is identified by the specified groupId.
        /// </summary>
        /// <param name="groupId">Group identifier.</param>
        /// <param name="cancellationToken">A cancellation token to stop the operation.</param>
        /// <returns>A <see cref="Task"/> representing the asynchronous operation.</returns>
        public async Task<Group> GetGroup(
            string groupId,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(groupId))
            {
                throw new ArgumentException(
                    $"Parameter {nameof(groupId)} cannot be null or empty", nameof(groupId));
            }

            this.logger.Verbose(
                $"Retrieving messages for current user, conversationId: " +
                $"{this.obfuscator.Obfuscate(groupId, ObfuscationTag.ServiceIdentifiableIdentifier)}");

            var uriBuilder = new UriBuilder(this.config.ServiceUri)
            {
                Path = string.Format(GetGroupPathTemplate, HttpUtility.UrlEncode(groupId)),
                Query = "view=msnp24Equivalent"
            };

            // The null registration token makes this single request authenticate with the
            // skypetoken cookie.
            var request = await this.CreateRequestWithSkypeToken(HttpMethod.Get, uriBuilder.Uri, null);

            var response = await this.outgoingHttpOperationMeasurer.MeasureAsync(
                async () => await this.httpClient.SendAsync(request, cancellationToken),
                nameof(this.GetGroup));

            await response.EnsureSuccessStatusCodeExtended();

            var groupResponse = JsonConvert.DeserializeObject<Group>(await response.Content.ReadAsStringAsync());

            this.logger.Verbose(
                $"Successfully retrieved group: {this.obfuscator.Obfuscate(groupId, ObfuscationTag.ServiceIdentifiableIdentifier)}");

            return groupResponse;
        }

        /// <summary>
        /// Retrieves information about a thread group. The group to retrieve is identified by the specified groupId.
        /// </summary>
        /// <param name="groupId">Group identifier.</param>
        /// <param name="onBehalfOf">OnBehalfOf information to end the request with (such as AAD user with matching chat tenant).</param>
        /// <param name="cancellationToken">A cancellation token to stop the operation.</param>
        /// <returns>A <see cref="Task"/> representing the asynchronous operation.</returns>
        public async Task<Group> GetGroupOnBehalf(string groupId, OnBehalfOfData onBehalfOf, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(groupId))
            {
                throw new ArgumentException(
                    $"Parameter {nameof(groupId)} cannot be null or empty", nameof(groupId));
            }

            if (onBehalfOf == null)
            {
                throw new ArgumentNullException(nameof(onBehalfOf));
            }

            this.logger.Verbose(
                $"Retrieving messages for current user, conversationId: " +
                $"{this.obfuscator.Obfuscate(groupId, ObfuscationTag.ServiceIdentifiableIdentifier)}");

            var uriBuilder = new UriBuilder(this.config.ServiceUri)
            {
                Path = string.Format(GetGroupPathTemplate, HttpUtility.UrlEncode(groupId)),
                Query = "view=msnp24Equivalent"
            };

            // Unlike GetGroup, this request uses the common headers, with the partner's access
            // token and the OnBehalfOf user, instead of the skypetoken cookie.
            var request = new HttpRequestMessage(HttpMethod.Get, uriBuilder.Uri.AbsoluteUri);

            await this.AddCommonHeaders(request);
            AddOnBehalfOfHeader(onBehalfOf, request);

            var response = await this.outgoingHttpOperationMeasurer.MeasureAsync(
                async () => await this.httpClient.SendAsync(request, cancellationToken),
                nameof(this.GetGroupOnBehalf));

            await response.EnsureSuccessStatusCodeExtended();

            var groupResponse = JsonConvert.DeserializeObject<Group>(await response.Content.ReadAsStringAsync());

            this.logger.Verbose(
                $"Successfully retrieved group: {this.obfuscator.Obfuscate(groupId, ObfuscationTag.ServiceIdentifiableIdentifier)}");

            return groupResponse;
        }

        /// <summary>
        /// The method perfroms a check on the service endpoint to make sure it's heathly/up.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token to stop the operation.</param>
        /// <returns>A <see cref="Task"/> representing the asynchronous operation.</returns>
        public async Task EnsureHealthy(CancellationToken cancellationToken = default)
        {
            // The health path is resolved relative to ServiceUri. The only check made is that the
            // status code indicates success.
            var request = new HttpRequestMessage(
                HttpMethod.Get,
                new Uri(this.config.ServiceUri, this.config.CheckHealthUriTemplate));

            await this.AddCommonHeaders(request);

            var response = await this.outgoingHttpOperationMeasurer.MeasureAsync(
                async () => await this.httpClient.SendAsync(request, cancellationToken),
                nameof(this.EnsureHealthy));

            await response.EnsureSuccessStatusCodeExtended();
        }

        /// <summary>
        /// Creates PII filters on URI for chat operations.
        /// </summary>
        /// <param name="obfuscator">Obfuscator instance.</param>
        /// <param name="threadIdSegmentKey">Keyword to find the threadId part of the uri.</param>
        /// <returns>Collection of PII filters.</returns>
        public static IEnumerable<PiiFilter<Uri>> GetPiiUriFilters(
            IObfuscator obfuscator,
            string threadIdSegmentKey = "conversations/")
        {
            yield return new PiiFilter<Uri>
            {
                MatchableSubstring = string.Empty,
                MatchEvaluator = uri => ObfuscateChatUri(uri.ToString(), obfuscator, threadIdSegmentKey)
            };
        }

        /// <summary>
        /// Creates PII filters on headers for chat operations.
        /// </summary>
        /// <param name="obfuscator">Obfuscator instance.</param>
        /// <returns>Collection of PII filters.</returns>
        public static IEnumerable<PiiFilter<IEnumerable<string>>> GetPiiHeaderFilters(IObfuscator obfuscator)
        {
            yield return new PiiFilter<IEnumerable<string>>
            {
                MatchableSubstring = "Authentication",
                MatchEvaluator = headers => obfuscator.Obfuscate(string.Join(",", headers), ObfuscationTag.CredentialData)
            };

            yield return new PiiFilter<IEnumerable<string>>
            {
                MatchableSubstring = "OnBehalfOf",
                MatchEvaluator = headers => obfuscator.Obfuscate(string.Join(",", headers), ObfuscationTag.ServiceIdentifiableIdentifier)
            };

            // Location headers point at sent messages, so the thread id after "conversations/" is
            // masked in each value. This key is fixed and does not follow the URI filter's
            // parameter.
            yield return new PiiFilter<IEnumerable<string>>
            {
                MatchableSubstring = "Location",
                MatchEvaluator = headers => string.Join(",", headers.Select(header => ObfuscateChatUri(header, obfuscator, "conversations/")))
            };

            yield return new PiiFilter<IEnumerable<string>>
            {
                MatchableSubstring = "OnBehalfOfProof",
                MatchEvaluator = headers => obfuscator.Obfuscate(string.Join(",", headers), ObfuscationTag.ServiceIdentifiableIdentifier)
            };
        }

        /// <summary>
        /// Creates PII filters on JSON body for chat operations.
        /// </summary>
        /// <param name="obfuscator">Obfuscator instance.</param>
        /// <returns>Collection of PII filters.</returns>
        public static IEnumerable<JsonPiiFilter> GetPiiJsonBodyFilters(IObfuscator obfuscator)
        {
            // "$.." is a recursive JSONPath descent, so these keys are matched at any depth of the
            // body.
            return RedactableKeys.Select(key => new JsonPiiFilter
            {
                MatchableSubstring = "$.." + key,
                MatchEvaluator = JsonPiiFilter.CreateMatchEvaluator(value => obfuscator.Obfuscate(value, ObfuscationTag.CredentialData))
            });
        }

        /// <summary>
        /// Creates PII filters on JSON body for chat operations.
        /// </summary>
        /// <param name="obfuscator">Obfuscator instance.</param>
        /// <returns>Collection of PII filters.</returns>
        public static IEnumerable<JsonPiiFilter> GetTeamsPiiJsonBodyFilters(IObfuscator obfuscator)
        {
            // The Teams set is a superset, made of the base keys plus the Teams-specific keys and
            // the link and name fields below.
            var piiFilters =
                RedactableKeys.Concat(RedactableTeamsKeys).Select(
                    key => new JsonPiiFilter
                    {
                        MatchableSubstring = "$.." + key,
                        MatchEvaluator = JsonPiiFilter.CreateMatchEvaluator(
                            value => obfuscator.Obfuscate(value, ObfuscationTag.CredentialData))
                    }).ToList();

            piiFilters.Add(new JsonPiiFilter
            {
                MatchableSubstring = "$..userLink",
                MatchEvaluator = JsonPiiFilter.CreateMatchEvaluator(value => ObfuscateUserLink(value, obfuscator))
            });

            piiFilters.Add(new JsonPiiFilter
            {
                MatchableSubstring = "$..messages",
                MatchEvaluator = JsonPiiFilter.CreateMatchEvaluator(value => ObfuscateMessagesLink(value, obfuscator))
            });

            piiFilters.Add(new JsonPiiFilter
            {
                MatchableSubstring = "$..friendlyName",
                MatchEvaluator = JsonPiiFilter.CreateMatchEvaluator(value => obfuscator.Obfuscate(value, ObfuscationTag.ServiceIdentifiableIdentifier))
            });

            piiFilters.Add(new JsonPiiFilter
            {
                MatchableSubstring = "$..imdisplayname",
                MatchEvaluator = JsonPiiFilter.CreateMatchEvaluator(value => obfuscator.Obfuscate(value, ObfuscationTag.ServiceIdentifiableIdentifier))
            });

            piiFilters.Add(new JsonPiiFilter
            {
                MatchableSubstring = "$..from",
                MatchEvaluator = JsonPiiFilter.CreateMatchEvaluator(value => ObfuscateUserLink(value, obfuscator))
            });

            return piiFilters;
        }

        private static string ObfuscateMessagesLink(JToken value, IObfuscator obfuscator)
        {
            var link = value.Type == JTokenType.String ? value.Value<string>() : null;
            return link == null ?
                value.ToString() :
                ObfuscateChatUri(link, obfuscator, "conversations/");

        }

        private static string ObfuscateUserLink(JToken value, IObfuscator obfuscator)
        {
            var link = value.Value<string>();
            if (link == null)
            {
                return value.ToString();
            }

            // The trailing slash is trimmed first so that a link ending in "/" still yields its
            // last real segment. Replace then swaps every occurrence of that segment's text in the
            // link, not only the trailing one.
            string lastSegment = link.TrimEnd('/').Split('/').LastOrDefault();
            if (lastSegment != null)
            {
                link = link.Replace(lastSegment, obfuscator.Obfuscate(lastSegment, ObfuscationTag.ServiceIdentifiableIdentifier));
            }

            return link;
        }

        private static string ObfuscateChatUri(string uriString, IObfuscator obfuscator, string threadIdSegmentKey = "conversations/")
        {
            if (Uri.TryCreate(uriString, UriKind.Absolute, out var uri))
            {
                string obfuscatableSegment = uri.Segments.SkipWhile(
                    segment => !segment.Equals(threadIdSegmentKey)).ElementAtOrDefault(1);

                if (obfuscatableSegment != null)
                {
                    string threadId = obfuscatableSegment.TrimEnd('/');
                    // Replace swaps every occurrence of the thread id text in the whole URI,
                    // including any copy in the query.
                    return uri.ToString().Replace(threadId, obfuscator.Obfuscate(threadId, ObfuscationTag.ServiceIdentifiableIdentifier));
                }

                return uri.ToString();
            }

            // Strings that are not absolute URIs are returned unchanged.
            return uriString;
        }

        private static Uri GetUriWithStartTimeParameter(Uri url, ulong startTime)
        {
            if (url == null)
            {
                return null;
            }

            // This is a plain substring test on the raw query. Any parameter whose name or value
            // contains "startTime" counts as present, and the link is then used as given.
            if (url.Query.Contains("startTime"))
            {
                return url;
            }

            var uriBuilder = new UriBuilder(url);
            // The query is parsed and rebuilt so that existing parameters survive. Only startTime
            // is added.
            NameValueCollection queryString = HttpUtility.ParseQueryString(uriBuilder.Query);
            queryString["startTime"] = startTime.ToString();
            uriBuilder.Query = queryString.ToString();
            return new Uri(uriBuilder.ToString());
        }

        private async Task<HttpRequestMessage> CreateRequestWithSkypeToken(HttpMethod httpMethod, Uri url, string registrationToken)
        {
            var request = new HttpRequestMessage(httpMethod, url);
            request.Headers.Add("ClientInfo", ChatServiceConstants.ClientInfo);
            // TryAddWithoutValidation lets the User-Agent value be added even if it does not pass
            // the typed header parser's format checks.
            request.Headers.TryAddWithoutValidation("User-Agent", ChatServiceConstants.UserAgent);
            // A registration token from an earlier page authenticates the request on its own. The
            // skypetoken cookie, and its call to the token manager, is only used when there is no
            // such token, such as on the first page.
            if (!string.IsNullOrWhiteSpace(registrationToken))
            {
                request.Headers.Add("RegistrationToken", registrationToken);
            }
            else
            {
                var authenticationToken = await this.tokenManager.Get();
                request.Headers.Add("Cookie", "skypetoken=" + authenticationToken.AccessToken);
            }

            return request;
        }

        private static string ExtractRegistrationToken(HttpResponseMessage response)
        {
            // A missing header, or a blank first value, yields null, and the next page falls back
            // to cookie authentication.
            if (response.Headers.TryGetValues("Set-RegistrationToken", out var registrationTokenHeader))
            {
                string registrationTokenHeaderValue = registrationTokenHeader.FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(registrationTokenHeaderValue))
                {
                    // Only the part before the first ';' is kept. Any further attributes on the
                    // header are dropped.
                    return registrationTokenHeaderValue.Split(';').FirstOrDefault();
                }
            }

            return null;
        }

        private void ValidateConfiguration()
        {
            ConfigurationValidation.ThrowOnNull<TConfiguration>(this.config.ServiceUri, nameof(this.config.ServiceUri));
            ConfigurationValidation.ThrowOnNullOrEmpty<TConfiguration>(this.config.CheckHealthUriTemplate, nameof(this.config.CheckHealthUriTemplate));
            ConfigurationValidation.ThrowOnNullOrEmpty<TConfiguration>(this.config.PartnerName, nameof(this.config.PartnerName));
        }
    }
}
