/*
 * Tests for the bot chat client, which posts a Bot Framework activity to a conversation's
 * activities endpoint with a bearer token from its token manager. Each test scripts the HTTP
 * replies on a shared handler, builds a fresh client over it, and then inspects the requests the
 * handler recorded.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Bot.Schema;
using Microsoft.Skype.CallingApps.ServiceClients;
using Microsoft.Skype.CallingApps.ServiceClients.BotChatService;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServiceClients.Tests
{
    public class BotChatServiceClientTests
    {
        private class BotConfig : IBotChatServiceConfiguration
        {
            public Uri ServiceUri => new Uri("https://bot.test/");
        }

        private readonly ScriptedHandler handler = new ScriptedHandler();

        /// <summary>
        /// Every client shares the test's handler, so the replies scripted with Then are what its
        /// calls receive, and its requests land in Sent.
        /// </summary>
        private BotChatServiceClient<BotConfig> Client() =>
            new BotChatServiceClient<BotConfig>(this.handler.Factory<BotChatServiceClient<BotConfig>>(), Stand.Measurer, new BotConfig(), new FixedTokenManager("bot-tok"), Stand.Logger);

        [Fact]
        public async Task ActivityIsPostedToTheThreadWithTheBearerToken()
        {
            this.handler.Then(HttpStatusCode.Created, "{\"id\":\"1\"}");

            await Client().Notify("19:abc@thread.v2", new Activity { Type = "message", Text = "Recording started" }, default);

            var request = Assert.Single(this.handler.Sent);
            // The thread id is escaped into the path, so ':' and '@' arrive as %3A and %40.
            Assert.Equal("POST https://bot.test/v3/conversations/19%3Aabc%40thread.v2/activities", $"{request.Method} {request.Uri.AbsoluteUri}");
            Assert.Equal("Bearer bot-tok", request.Header("Authorization"));
            var body = JObject.Parse(request.Body);
            Assert.Equal("message", (string)body["type"]);
            Assert.Equal("Recording started", (string)body["text"]);
        }

        [Fact]
        public async Task BadArgumentsThrowBeforeSendingAndAFailureCarriesTheBody()
        {
            this.handler.Then(HttpStatusCode.NotFound, "no such thread");
            var client = Client();

            await Assert.ThrowsAsync<ArgumentException>(() => client.Notify(" ", new Activity { Type = "message" }, default));
            await Assert.ThrowsAsync<ArgumentNullException>(() => client.Notify("19:abc", null, default));
            // Both argument checks fail before any request goes out, so the scripted 404 is still
            // waiting for the third call.
            Assert.Empty(this.handler.Sent);
            var error = await Assert.ThrowsAsync<HttpException>(() => client.Notify("19:abc", new Activity { Type = "message" }, default));
            Assert.Equal("no such thread", error.Content);
        }
    }
}
