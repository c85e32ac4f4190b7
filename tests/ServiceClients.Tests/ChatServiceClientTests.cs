/*
 * Tests for the chat service client, which reads and writes conversations, messages, meeting
 * details and threads, acting either with its own token or on behalf of a user. A shared scripted
 * handler supplies replies in order and records each request. Every test scripts the replies,
 * calls the client, and then checks the method, URL, headers and JSON bodies of what was sent. A
 * test clock fixes the time the client uses for context ids and start times, so the expected
 * values can be computed from it.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Skype.CallingApps.ServiceClients.ChatService;
using Microsoft.Skype.CallingApps.ServiceClients.ChatService.DataModel;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServiceClients.Tests
{
    public class ChatServiceClientTests
    {
        /// <summary>
        /// Public so the health check tests can build the same client; the defaults give a partner
        /// name, a base URI and the relative health path.
        /// </summary>
        public class ChatConfig : IChatServiceConfiguration
        {
            public string PartnerName { get; set; } = "recorder";
            public Uri ServiceUri { get; set; } = new Uri("https://chat.test/");
            public string CheckHealthUriTemplate { get; set; } = "health";
            public bool BypassMsaAuthentication { get; set; }
        }

        private readonly ScriptedHandler handler = new ScriptedHandler();
        private readonly TestClock clock = new TestClock();

        /// <summary>
        /// A null config falls back to the defaults above, and the token manager always hands out
        /// 'tok'.
        /// </summary>
        private ChatServiceClient<FixedTokenManager, ChatConfig> Client(ChatConfig config = null) =>
            new ChatServiceClient<FixedTokenManager, ChatConfig>(
                config ?? new ChatConfig(),
                new FixedTokenManager("tok"),
                this.handler.Factory<IChatServiceClient<ChatConfig>>(),
                Stand.Measurer,
                Stand.Logger,
                Stand.Obfuscator,
                this.clock);

        /// <summary>
        /// Builds one page of results: an array under the given key with ids counting up from
        /// 'from', plus the backward link the client follows for the next page. For example,
        /// Page("messages", 3, 1, null) yields one message with id 3 and a null link.
        /// </summary>
        private static string Page(string key, int from, int count, string backwardLink) =>
            new JObject
            {
                [key] = new JArray(Enumerable.Range(from, count).Select(i => new JObject { ["id"] = i.ToString() })),
                ["_metadata"] = new JObject { ["backwardLink"] = backwardLink },
            }.ToString();

        [Fact]
        public async Task SendsUpdatesAndAnnotatesOnBehalfOfAUser()
        {
            // Three replies for three calls; the Location header on the first is where the new
            // message's id comes from.
            this.handler
                .Then(HttpStatusCode.Created, "{}", headers: ("Location", "https://chat.test/v1/users/ME/conversations/19:t/messages/1234"))
                .Then(HttpStatusCode.OK)
                .Then(HttpStatusCode.OK);
            var client = Client();
            var onBehalfOf = new OnBehalfOfData("8:alice", "proof");

            // The id read from Location (1234) is handed back into the update, so the PUT targets
            // that message.
            var sent = await client.NotifyOnBehalf(new NotificationData("19:t", "hello", ChatMessageType.RichText, "text/html", onBehalfOf));
            var updated = await client.UpdateNotificationOnBehalf(new NotificationData("19:t", "hello again", ChatMessageType.Text, "text", onBehalfOf, sent.MessageId));
            await client.AnnotateOnBehalf(new AnnotationData(1234, "19:t", "emotions", "like", onBehalfOf), default);

            Assert.Equal(1234, sent.MessageId);
            Assert.Equal(1234, updated.MessageId);
            var (post, put, annotate) = (this.handler.Sent[0], this.handler.Sent[1], this.handler.Sent[2]);
            // This client escapes the thread id with lowercase hex, so 19:t becomes 19%3at.
            Assert.Equal("POST https://chat.test/v1/users/ME/conversations/19%3at/messages", $"{post.Method} {post.Uri.AbsoluteUri}");
            Assert.Equal("accessToken=tok", post.Header("Authentication"));
            Assert.Equal("partnerName=recorder", post.Header("OriginService"));
            Assert.Equal("8:alice", post.Header("OnBehalfOf"));
            Assert.Equal("skypetoken=proof", post.Header("OnBehalfOfProof"));
            // The context id is the ticks of the test clock, so it stays fixed for the run.
            Assert.Equal($"tcid={this.clock.CurrentUtcTime.Ticks}", post.Header("ContextId"));
            var body = JObject.Parse(post.Body);
            Assert.Equal("hello", (string)body["content"]);
            Assert.Equal("RichText", (string)body["messagetype"]);
            Assert.Equal("text/html", (string)body["contenttype"]);
            // The client message id is only checked to be all digits, because the test does not
            // fix its value.
            Assert.Matches("^[0-9]+$", (string)body["clientmessageid"]);
            Assert.Equal("PUT https://chat.test/v1/users/ME/conversations/19%3at/messages/1234", $"{put.Method} {put.Uri.AbsoluteUri}");
            Assert.Equal("hello again", (string)JObject.Parse(put.Body)["content"]);
            Assert.Equal("PUT https://chat.test/v1/users/ME/conversations/19%3at/messages/1234/properties?name=emotions", $"{annotate.Method} {annotate.Uri.AbsoluteUri}");
            Assert.Equal("like", (string)JObject.Parse(annotate.Body)["emotions"]);
        }

        [Fact]
        public async Task SendWithoutANumericLocationGivesNoIdAndAFailureThrows()
        {
            this.handler
                .Then(HttpStatusCode.Created)
                .Then(HttpStatusCode.Forbidden, "denied");
            var client = Client();
            var data = new NotificationData("19:t", "hi", ChatMessageType.Text, "text", new OnBehalfOfData("8:alice"));

            // The Created reply has no Location, so the sent message comes back without an id
            // instead of failing; the Forbidden reply then throws and carries its body.
            Assert.Null((await client.NotifyOnBehalf(data)).MessageId);
            var error = await Assert.ThrowsAsync<Microsoft.Skype.CallingApps.ServiceClients.HttpException>(() => client.NotifyOnBehalf(data));
            Assert.Equal("denied", error.Content);
            // The on-behalf data here has no proof, and the request carries no proof header at
            // all.
            Assert.Null(this.handler.Sent[0].Header("OnBehalfOfProof"));
        }

        [Fact]
        public async Task ConversationsArePagedThroughTheBackwardLinkWithTheRegistrationTokenUntilTheLimit()
        {
            this.handler
                .Then(HttpStatusCode.OK, Page("conversations", 0, 2, "https://chat.test/v1/users/ME/conversations?cursor=2"), headers: ("Set-RegistrationToken", "regtok;expires=99"))
                .Then(HttpStatusCode.OK, Page("conversations", 2, 2, "https://chat.test/v1/users/ME/conversations?cursor=4"));

            // The limit of 3 meets pages of two. After the first page, 2 items is below the limit,
            // so the backward link is followed. After the second, 4 items reach the limit and
            // paging stops, even though a link remains. The whole last page is kept, which gives
            // four results.
            var conversations = (await Client().GetConversations(3)).ToList();

            Assert.Equal(new[] { "0", "1", "2", "3" }, conversations.Select(c => c.Id));
            var (first, second) = (this.handler.Sent[0], this.handler.Sent[1]);
            ulong start = this.clock.CurrentUtcTime.ToChatServiceTime();
            // Only the first request is built from parts; it carries the start time taken from the
            // clock and authenticates with the skype token cookie.
            Assert.Equal($"/v1/users/ME/conversations?startTime={start}&pageSize=10&targetType=Skype%7cThread&view=msnp24Equivalent&", first.Uri.PathAndQuery);
            Assert.Equal("skypetoken=tok", first.Header("Cookie"));
            Assert.Null(first.Header("RegistrationToken"));
            // Later requests use the backward link as given, with the same start time appended.
            Assert.Equal($"https://chat.test/v1/users/ME/conversations?cursor=2&startTime={start}", second.Uri.AbsoluteUri);
            // The registration token from the first reply's Set-RegistrationToken header is used
            // up to its ';' and replaces the cookie.
            Assert.Equal("regtok", second.Header("RegistrationToken"));
            Assert.Null(second.Header("Cookie"));
        }

        [Fact]
        public async Task MessagesArePagedUntilTheBackwardLinkEnds()
        {
            var from = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            this.handler
                .Then(HttpStatusCode.OK, Page("messages", 0, 3, "https://chat.test/v1/users/ME/conversations/19:t/messages?startTime=5&cursor=x"))
                .Then(HttpStatusCode.OK, Page("messages", 3, 1, null));

            // The first page's link is followed and the second page's null link ends the paging,
            // giving 3 + 1 messages.
            var messages = (await Client().GetMessages("19:t", from)).ToList();

            Assert.Equal(4, messages.Count);
            // The start time appears in the first query as milliseconds since the Unix epoch.
            Assert.Equal("/v1/users/ME/conversations/19%3at/messages?startTime=1767225600000&pageSize=10&view=msnp24Equivalent", this.handler.Sent[0].Uri.PathAndQuery);
            Assert.Equal("https://chat.test/v1/users/ME/conversations/19:t/messages?startTime=5&cursor=x", this.handler.Sent[1].Uri.AbsoluteUri);
        }

        [Fact]
        public async Task MeetingIsParsedOutOfTheMessageProperties()
        {
            var meetingJson = new JObject { ["subject"] = "Standup", ["organizerId"] = "8:orgid:o" }.ToString();
            // The meeting details are a JSON string inside the message's properties, which the
            // client parses into the meeting's additional data.
            this.handler.Then(HttpStatusCode.OK, new JObject { ["id"] = "55", ["properties"] = new JObject { ["meeting"] = meetingJson } }.ToString());

            var meeting = await Client().GetMeetingOnBehalf("19:t", "55", new OnBehalfOfData("8:alice"));

            Assert.Equal("Standup", (string)meeting.AdditionalData["subject"]);
            Assert.Equal("8:orgid:o", (string)meeting.AdditionalData["organizerId"]);
            var request = this.handler.Sent.Single();
            Assert.Equal("/v1/users/ME/conversations/19%3at/messages/55?view=msnp24Equivalent%7CsupportsMessageProperties", request.Uri.PathAndQuery);
            Assert.Equal("8:alice", request.Header("OnBehalfOf"));
            Assert.Equal("accessToken=tok", request.Header("Authentication"));
        }

        [Fact]
        public async Task GroupIsReadWithTheSkypeTokenOrOnBehalfOfAUser()
        {
            var group = new JObject
            {
                ["id"] = "19:g",
                ["topic"] = "Team",
                ["members"] = new JArray(
                    new JObject { ["id"] = "8:alice", ["role"] = "Admin", ["friendlyName"] = "Alice" },
                    new JObject { ["id"] = "8:bob", ["role"] = "User", ["userLink"] = "https://chat.test/v1/users/8:bob" }),
            }.ToString();
            // The same thread body serves both reads, one per request.
            this.handler.Then(HttpStatusCode.OK, group).Then(HttpStatusCode.OK, group);
            var client = Client(new ChatConfig { BypassMsaAuthentication = true });

            // Members keep their id, role, name and link, and fields with no property of their
            // own, such as topic, end up in AdditionalData.
            var read = await client.GetGroup("19:g");
            var readOnBehalf = await client.GetGroupOnBehalf("19:g", new OnBehalfOfData("8:alice"), default);

            Assert.Equal(new[] { "8:alice", "8:bob" }, read.Members.Select(m => m.Id));
            Assert.Equal("Admin", read.Members[0].Role);
            Assert.Equal("https://chat.test/v1/users/8:bob", readOnBehalf.Members[1].UserLink);
            Assert.Equal("Team", (string)read.AdditionalData["topic"]);
            var (plain, onBehalf) = (this.handler.Sent[0], this.handler.Sent[1]);
            Assert.Equal("/v1/threads/19%3ag?view=msnp24Equivalent", plain.Uri.PathAndQuery);
            Assert.Equal("skypetoken=tok", plain.Header("Cookie"));
            Assert.Equal("8:alice", onBehalf.Header("OnBehalfOf"));
            // With BypassMsaAuthentication set, the on-behalf read sends the OnBehalfOf header but
            // neither the access token nor the cookie.
            Assert.Null(onBehalf.Header("Authentication"));
            Assert.Null(onBehalf.Header("Cookie"));
        }
    }
}
