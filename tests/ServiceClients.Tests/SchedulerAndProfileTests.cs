/*
 * Checks the scheduler, consumer avatar and profile clients against a ScriptedHandler. The
 * scheduler test covers the join-URL lookup, its headers, and how a missing meeting id is taken
 * from the cart URL. The avatar and profile tests cover the request URL built from an 8: identity,
 * the caller header and the answers read back. They also check that other identities and failed
 * answers give null.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Skype.CallingApps.ServiceClients.SchedulerService;
using Microsoft.Skype.CallingApps.ServiceClients.SkypeConsumerAvatar;
using Microsoft.Skype.CallingApps.ServiceClients.SkypeProfileService;
using Xunit;

namespace ServiceClients.Tests
{
    public class SchedulerAndProfileTests
    {
        private class SchedulerConfig : ISchedulerServiceConfiguration
        {
            public Uri ServiceUri => new Uri("https://scheduler.test/");
        }

        private class AvatarConfig : ISkypeConsumerAvatarConfig, ISkypeProfileServiceConfig
        {
            public Uri AvatarImageServiceUri => new Uri("https://avatars.test/");
            public Uri SkypeProfileServiceUri => new Uri("https://profiles.test/");
            public string CallerIdentity => "recorder-bot";
        }

        private readonly ScriptedHandler handler = new ScriptedHandler();

        private SkypeConsumerAvatarClient<AvatarConfig> Avatars() =>
            new SkypeConsumerAvatarClient<AvatarConfig>(this.handler.Factory<SkypeConsumerAvatarClient<AvatarConfig>>(), Stand.Measurer, new AvatarConfig(), Stand.Logger, Stand.Obfuscator);

        private SkypeProfileServiceClient<AvatarConfig> Profiles() =>
            new SkypeProfileServiceClient<AvatarConfig>(this.handler.Factory<SkypeProfileServiceClient<AvatarConfig>>(), Stand.Measurer, new AvatarConfig(), Stand.Logger, Stand.Obfuscator);

        [Fact]
        public async Task MeetingIsFoundByJoinUrlAndItsIdTakenFromTheCartUrlOnlyWhenMissing()
        {
            // The first answer has an empty meetingId and a cartUrl with a MeetingId query. The
            // second has its own meetingId and a cartUrl that also names m-42.
            this.handler
                .Then(HttpStatusCode.OK, "{\"cartCapability\":{\"cartEnabled\":true,\"cartKey\":\"k\",\"cartUrl\":\"https://cart.test/c?MeetingId=m-42&token=t\",\"meetingId\":\"\"}}")
                .Then(HttpStatusCode.OK, "{\"cartCapability\":{\"cartUrl\":\"https://cart.test/c?meetingid=m-42\",\"meetingId\":\"given\"}}");
            var client = new SchedulerServiceClient(new SchedulerConfig(), new FixedTokenManager("tok"), this.handler.Factory<SchedulerServiceClient>(), Stand.Measurer, Stand.Logger, Stand.Obfuscator);

            // The second argument is sent as X-MS-Skype-MLC-Telemetry-Id.
            var found = await client.GetMeetingByJoinUrl("https://meet.test/l/19:x/0", "call-1", default);
            var kept = await client.GetMeetingByJoinUrl("https://meet.test/l/19:y/0", null, default);

            // The empty meetingId was filled with m-42, found under MeetingId in the cart URL.
            Assert.Equal(("m-42", "k", true), (found.CartCapability.MeetingId, found.CartCapability.Key, found.CartCapability.Enabled));
            // A meetingId present in the answer is kept over the one in the cart URL.
            Assert.Equal("given", kept.CartCapability.MeetingId);
            var (first, second) = (this.handler.Sent[0], this.handler.Sent[1]);
            // The join URL goes in the joinUrl query, percent-encoded with lowercase hex: ":"
            // becomes %3a and "/" becomes %2f.
            Assert.Equal("/teams/v1/meetings/joinUrl?joinUrl=https%3a%2f%2fmeet.test%2fl%2f19%3ax%2f0", first.Uri.PathAndQuery);
            Assert.Equal("Bearer tok", first.Header("Authorization"));
            Assert.Equal("call-1", first.Header("X-MS-Skype-MLC-Telemetry-Id"));
            Assert.Equal("*", first.Header("If-Match"));
            Assert.StartsWith("Microsoft.Skype.CallingApps.ServiceClients.SchedulerService/", first.Header("User-Agent"));
            // With a null call id, a fresh Guid is sent as the telemetry id.
            Assert.True(Guid.TryParse(second.Header("X-MS-Skype-MLC-Telemetry-Id"), out _));
        }

        [Fact]
        public async Task ConsumerAvatarIsFetchedBySkypeName()
        {
            var jpeg = new byte[] { 0xff, 0xd8, 0xff, 0xe0, 9 };
            this.handler.Then(_ => new System.Net.Http.HttpResponseMessage(HttpStatusCode.OK) { Content = new System.Net.Http.ByteArrayContent(jpeg) });

            // From "8:alice smith" the 8: prefix is dropped and the space becomes "+" in the path;
            // PhotoSize.M becomes size=m.
            Assert.Equal(jpeg, await Avatars().GetUserAvatarBytes("8:alice smith", PhotoSize.M, default));

            var request = Assert.Single(this.handler.Sent);
            Assert.Equal("https://avatars.test/v1/avatars/alice+smith/public?size=m", request.Uri.AbsoluteUri);
            Assert.Equal("image/jpeg", request.Header("Accept"));
            Assert.Equal("recorder-bot", request.Header("X-Skype-Caller"));
        }

        [Fact]
        public async Task DisplayNameIsFetchedBySkypeName()
        {
            this.handler.Then(HttpStatusCode.OK, "{\"displayname\":\"Bob Example\"}");

            // "8:bob" becomes "bob" in the profile path.
            Assert.Equal("Bob Example", await Profiles().GetDisplayName("8:bob", default));

            var request = Assert.Single(this.handler.Sent);
            Assert.Equal("https://profiles.test/profile/v1/users/bob/displayname", request.Uri.AbsoluteUri);
            Assert.Equal("recorder-bot", request.Header("X-Skype-Caller"));
        }

        [Fact]
        public async Task OtherIdentitiesGetNullWithoutARequestAndFailuresGetNull()
        {
            // Only two answers are queued, a 404 and a 500, both meant for the two 8:zed calls.
            this.handler.Then(HttpStatusCode.NotFound).Then(HttpStatusCode.InternalServerError);

            // Identities without the 8: prefix give null without a request, so the queue is left
            // for the calls below.
            Assert.Null(await Avatars().GetUserAvatarBytes("28:bot", PhotoSize.S, default));
            Assert.Null(await Profiles().GetDisplayName("orgid:abc", default));
            Assert.Empty(this.handler.Sent);
            // The 404 and the 500 both come back as null rather than as an exception.
            Assert.Null(await Avatars().GetUserAvatarBytes("8:zed", PhotoSize.L, default));
            Assert.Null(await Profiles().GetDisplayName("8:zed", default));
            Assert.Equal(2, this.handler.Sent.Count);
        }
    }
}
