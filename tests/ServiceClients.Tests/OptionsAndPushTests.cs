/*
 * Checks the options client and the push service against a ScriptedHandler. A user option must be
 * posted and read back at the expected URL with the caller header. A push request must carry its
 * event, user, filters, parameters and base64 payload, and its answer must be mapped into a
 * result. An oversized payload or a disabled service must stop before any request is sent.
 */
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Skype.CallingApps.ServiceClients.OptionsService;
using Microsoft.Skype.CallingApps.ServiceClients.PushService;
using Microsoft.Skype.CallingApps.ServiceClients.PushService.DTO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServiceClients.Tests
{
    public class OptionsAndPushTests
    {
        private class OptionsConfig : IOptionsServiceClientConfiguration
        {
            public Uri OptionsServiceEndpoint => new Uri("https://options.test/");
            public string ServiceName => "recorder";
        }

        private class PushConfig : IPushServiceConfiguration
        {
            public Uri ServiceUri => new Uri("https://push.test/push/");
            public bool Enabled { get; set; } = true;
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with an empty queue and
        /// an empty Sent list.
        /// </summary>
        private readonly ScriptedHandler handler = new ScriptedHandler();

        private PushService<PushConfig> Push(bool enabled = true) =>
            new PushService<PushConfig>(this.handler.Factory<PushService<PushConfig>>(), Stand.Measurer, new PushConfig { Enabled = enabled }, Stand.Logger);

        [Fact]
        public async Task UserOptionIsWrittenAndReadBack()
        {
            // The first OK answers the set and the JSON body answers the get.
            this.handler.Then(HttpStatusCode.OK).Then(HttpStatusCode.OK, "{\"name\":\"consent\",\"value\":\"granted\"}");
            var client = new OptionsServiceClient(Stand.Logger, Stand.Obfuscator, this.handler.Factory<OptionsServiceClient>(), Stand.Measurer, new OptionsConfig());

            await client.SetUserOption("8:alice", "consent", "value", "granted");
            string value = await client.GetUserOption("8:alice", "consent");

            Assert.Equal("granted", value);
            var (set, get) = (this.handler.Sent[0], this.handler.Sent[1]);
            // The set and the get share one path, built from the endpoint, the user id and the
            // option name; the "8:" id is left unescaped.
            Assert.Equal("POST https://options.test/options/v1/users/8:alice/options/consent", $"{set.Method} {set.Uri}");
            // The caller header carries ServiceName from OptionsConfig.
            Assert.Equal("recorder", set.Header("X-Skype-Caller"));
            Assert.Equal("application/json", set.Header("Accept"));
            // The third and fourth arguments of SetUserOption become the body's property name and
            // its value.
            Assert.Equal("granted", (string)JObject.Parse(set.Body)["value"]);
            Assert.Equal("GET https://options.test/options/v1/users/8:alice/options/consent", $"{get.Method} {get.Uri}");
        }

        [Fact]
        public async Task PushIsSentWithFiltersParametersAndPayloadAndItsDispositionMapped()
        {
            this.handler.Then(HttpStatusCode.OK, "{\"notificationCount\":2,\"disposition\":[{\"registrationId\":\"r1\",\"path\":\"/d/1\",\"message\":\"Delivered\",\"delivered\":true},{\"registrationId\":\"r2\"}]}");
            var filters = new PushFilters { new PushFilter { Key = "app", Value = new[] { "calling" } } };

            var result = await Push().SendPushNotificationAsync(107, "8:alice", new { kind = "recording" }, filters, new PushParameters { ["ttl"] = "30" }, waitForDelivery: true);

            Assert.Equal(2, result.NotificationCount);
            Assert.Equal(("r1", "/d/1", "Delivered", (bool?)true), (result.Disposition[0].RegistrationId, result.Disposition[0].Path, result.Disposition[0].Message, result.Disposition[0].Delivered));
            // The second disposition entry has only registrationId, so the nullable Delivered
            // stays null.
            Assert.Null(result.Disposition[1].Delivered);
            var request = Assert.Single(this.handler.Sent);
            // The push segment of ServiceUri is kept in front of v2/notify.
            Assert.Equal("POST https://push.test/push/v2/notify", $"{request.Method} {request.Uri}");
            var body = JObject.Parse(request.Body);
            Assert.Equal(107, (int)body["eventId"]);
            Assert.Equal("8:alice", (string)body["skypeId"]);
            Assert.Equal("app", (string)body["filter"][0]["key"]);
            Assert.Equal("calling", (string)body["filter"][0]["value"][0]);
            Assert.Equal("30", (string)body["parameters"]["ttl"]);
            Assert.True((bool)body["waitForDelivery"]);
            // The payload object is serialized to JSON and sent as UTF-8 bytes in base64 under
            // GENERIC.
            Assert.Equal("{\"kind\":\"recording\"}", Encoding.UTF8.GetString(Convert.FromBase64String((string)body["GENERIC"])));
        }

        [Fact]
        public async Task AnOversizedPayloadOrADisabledServiceSendsNothing()
        {
            // A payload of 48 * 1024 = 49152 characters is refused with PayloadTooLarge.
            var error = await Assert.ThrowsAsync<PushServiceException>(() => Push().SendPushNotificationAsync(1, "8:alice", new string('x', 48 * 1024)));
            var disabled = await Push(enabled: false).SendPushNotificationAsync(1, "8:alice", "small");

            Assert.Equal(PushServiceErrorCode.PayloadTooLarge, error.ErrorCode);
            Assert.Equal(0, disabled.NotificationCount);
            Assert.Empty(disabled.Disposition);
            // Neither the refused send nor the disabled send reached the handler.
            Assert.Empty(this.handler.Sent);
        }
    }
}
