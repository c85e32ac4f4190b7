/*
 * Checks the recording-event publisher and the runtime settings client against a ScriptedHandler
 * and a TestClock. The publisher must post to the right URL with partner and context headers and a
 * JSON body, and must send nothing when disabled. The runtime client must post a batch request and
 * read policies and status from a one-element answer. It must refuse an answer of another length
 * and an empty field list.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Skype.CallingApps.ServiceClients.IC3PubSubClient;
using Microsoft.Skype.CallingApps.ServiceClients.IC3PubSubClient.DataModel;
using Microsoft.Skype.CallingApps.ServiceClients.IC3RuntimeClient;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServiceClients.Tests
{
    public class PubSubAndRuntimeTests
    {
        private class PubSubConfig : IIC3PubSubClientConfiguration
        {
            public bool Enabled { get; set; } = true;
            public string PartnerName => "recorder";
            public Uri ServiceUri => new Uri("https://pubsub.test/pubsub/recordings");
        }

        private class RuntimeConfig : IIC3RuntimeServiceConfig
        {
            public Uri ServiceUri => new Uri("https://runtime.test/region/");
        }

        private readonly ScriptedHandler handler = new ScriptedHandler();
        /// <summary>
        /// The published ContextId is derived from this clock's CurrentUtcTime, which the test also
        /// uses for StartTime and for the expected header.
        /// </summary>
        private readonly TestClock clock = new TestClock();

        private IC3PubSubClient<PubSubConfig> Publisher(bool enabled) =>
            new IC3PubSubClient<PubSubConfig>(Stand.Logger, new PubSubConfig { Enabled = enabled }, this.handler.Factory<IIC3PubSubClient<PubSubConfig>>(), Stand.Measurer, this.clock);

        private IC3RuntimeClient<RuntimeConfig> Runtime() =>
            new IC3RuntimeClient<RuntimeConfig>(this.handler.Factory<IC3RuntimeClient<RuntimeConfig>>(), Stand.Measurer, new RuntimeConfig());

        [Fact]
        public async Task RecordingEventIsPublishedAsJsonWithThePartnerHeaders()
        {
            // A 202 Accepted answers the single publish.
            this.handler.Then(HttpStatusCode.Accepted);

            await Publisher(true).PublishRecordingEvent(new RecordingEvent
            {
                RecordingUri = new Uri("https://store.test/rec/1"),
                OwnerOID = "oid-1",
                OwnerTID = "tid-1",
                CallId = "call-1",
                ThreadId = "19:t",
                StartTime = this.clock.CurrentUtcTime,
                Duration = TimeSpan.FromMinutes(3),
            });

            var request = Assert.Single(this.handler.Sent);
            // The event is posted to ServiceUri itself, with no path added.
            Assert.Equal("POST https://pubsub.test/pubsub/recordings", $"{request.Method} {request.Uri}");
            Assert.Equal("partnerName=recorder", request.Header("OriginService"));
            // The context id is "tcid=" followed by the Ticks of the clock's time.
            Assert.Equal($"tcid={this.clock.CurrentUtcTime.Ticks}", request.Header("ContextId"));
            Assert.Equal("application/json", request.Header("Content-Type"));
            var body = JObject.Parse(request.Body);
            Assert.Equal("CallRecordingEvent", (string)body["eventType"]);
            Assert.Equal("call-1", (string)body["callId"]);
            Assert.Equal("oid-1", (string)body["ownerOID"]);
            Assert.Equal("https://store.test/rec/1", (string)body["recordingUri"]);
            // The three-minute Duration is written as 00:03:00.
            Assert.Equal("00:03:00", (string)body["duration"]);
        }

        [Fact]
        public async Task DisabledPublisherSendsNothing()
        {
            // A disabled publisher accepts even a null event and sends nothing.
            await Publisher(false).PublishRecordingEvent(null);
            Assert.Empty(this.handler.Sent);
        }

        [Fact]
        public async Task UserSettingsAreFetchedAndTheirPoliciesAndStatusRead()
        {
            var tenant = Guid.NewGuid();
            // The answer is a JSON array with one element, holding the user with its policies and
            // tenant settings, and the status.
            this.handler.Then(HttpStatusCode.OK, new JArray(JObject.Parse(
                "{'user':{'mri':'8:alice','policies':{'meetingPolicy':{'allowCloudRecording':true}},'tenant':{'id':'t','settings':{'recordingStorage':{'region':'EU'}}}},'status':{'code':200,'reason':'OK'}}")).ToString());

            var data = await Runtime().FetchSettings("8:alice", tenant, new[] { "meetingPolicy", "recordingStorage" });

            // TryGetPolicySetting takes a policy name and a setting name. As the next two lines
            // show, it returns false rather than throwing when either one is missing.
            Assert.True(data.TryGetPolicySetting("meetingPolicy", "allowCloudRecording", out bool allowed));
            Assert.True(allowed);
            Assert.False(data.TryGetPolicySetting("meetingPolicy", "allowTranscription", out bool _));
            Assert.False(data.TryGetPolicySetting("callingPolicy", "allowVoicemail", out string _));
            Assert.Equal(200, data.GetResponseCode());
            Assert.Equal("OK", data.GetResponseReason());
            var request = Assert.Single(this.handler.Sent);
            // The base path /region/ of ServiceUri is not kept: the request goes to
            // /v2/batchuserdata at the host root.
            Assert.Equal("POST https://runtime.test/v2/batchuserdata", $"{request.Method} {request.Uri}");
            var expected = new JObject
            {
                ["queryFields"] = new JArray("meetingPolicy", "recordingStorage"),
                ["ids"] = new JArray(new JObject { ["tenantHint"] = tenant.ToString(), ["mri"] = "8:alice" }),
            };
            // The body lists the requested fields and one id whose tenantHint is the tenant Guid
            // as text. The raw body is passed as the failure message.
            Assert.True(JToken.DeepEquals(expected, JObject.Parse(request.Body)), request.Body);
        }

        [Fact]
        public async Task AnUnknownUserCarriesOnlyItsStatusAndOtherThanOneElementIsRefused()
        {
            // The first answer has only a status, for an unknown user; the second has two
            // elements.
            this.handler
                .Then(HttpStatusCode.OK, "[{\"status\":{\"code\":404,\"reason\":\"NotFound\"}}]")
                .Then(HttpStatusCode.OK, "[{},{}]");
            var runtime = Runtime();

            var unknown = await runtime.FetchSettings("8:nobody", Guid.Empty, new[] { "meetingPolicy" });
            Assert.Equal(404, unknown.GetResponseCode());
            Assert.Equal("NotFound", unknown.GetResponseReason());
            Assert.False(unknown.TryGetPolicySetting("meetingPolicy", "allowCloudRecording", out bool _));

            // An answer with two elements for one user is refused.
            await Assert.ThrowsAsync<InvalidResponseFromIC3RuntimeException>(() => runtime.FetchSettings("8:a", Guid.Empty, new[] { "meetingPolicy" }));
            // An empty field list is refused before any request is sent, which the count of two
            // below shows.
            await Assert.ThrowsAsync<ArgumentException>(() => runtime.FetchSettings("8:a", Guid.Empty, Enumerable.Empty<string>()));
            Assert.Equal(2, this.handler.Sent.Count);
        }
    }
}
