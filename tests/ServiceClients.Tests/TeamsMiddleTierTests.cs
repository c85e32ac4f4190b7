/*
 * Tests the middle-tier client and EnterpriseIdChecker. The checker decides which ids get an
 * avatar request at all. For those ids the client fills the configured path and query templates,
 * sends the caller's token, and decodes the base64 text answer back into bytes.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Skype.CallingApps.ServiceClients.TeamsMiddleTier;
using Xunit;

namespace ServiceClients.Tests
{
    public class TeamsMiddleTierTests
    {
        private class MiddleTierConfig : ITeamsMiddleTierConfig
        {
            public Uri MiddleTierServiceUri => new Uri("https://mt.test/api/");
            public string UserInfoRetrievalPath => "users/{0}";
            public string UserInfoRetrievalQuery => "";
            public string TeamsAvatarRetrievalPath => "users/{0}/profilepicture";
            /// <summary>
            /// {0} takes the display name and {1} the size, which is sent by its enum name.
            /// </summary>
            public string TeamsAvatarRetrievalQuery => "displayName={0}&size={1}";
        }

        [Fact]
        public async Task EnterpriseUserGetsTheDecodedAvatarAndOthersGetNullWithoutARequest()
        {
            var picture = new byte[] { 0x89, 0x50, 0x4e, 0x47, 1, 2, 3 };
            var handler = new ScriptedHandler().Then(HttpStatusCode.OK, Convert.ToBase64String(picture), "text/plain");
            var client = new TeamsMiddleTierClient<MiddleTierConfig>(
                handler.Factory<TeamsMiddleTierClient<MiddleTierConfig>>(), Stand.Measurer, new MiddleTierConfig(), Stand.Logger, Stand.Obfuscator, new EnterpriseIdChecker());

            Assert.Equal(picture, await client.GetUserAvatarBytes("8:orgid:abc", "Alice Smith", "mt-token", PhotoSize.HR64x64, default));
            // A non-enterprise id returns null without touching the network, so the handler's
            // single step is used only by the first call.
            Assert.Null(await client.GetUserAvatarBytes("8:live:bob", "Bob", "mt-token", PhotoSize.HR64x64, default));

            var request = Assert.Single(handler.Sent);
            // The id is escaped into the path with lower-case %3a for each colon, while the space
            // in the display name becomes + in the query.
            Assert.Equal("/api/users/8%3aorgid%3aabc/profilepicture?displayName=Alice+Smith&size=HR64x64", request.Uri.PathAndQuery);
            Assert.Equal("Bearer mt-token", request.Header("Authorization"));
        }

        [Theory]
        [InlineData("8:orgid:abc", true)]
        [InlineData("8:ORGID:abc", true)]
        [InlineData("8:live:abc", false)]
        [InlineData("orgid:abc", false)]
        [InlineData(null, false)]
        public void EnterpriseIdsAreThoseInTheOrgIdSpace(string mri, bool enterprise)
        {
            // Matching ignores the case of orgid but needs the 8: prefix; null is simply not
            // enterprise.
            Assert.Equal(enterprise, new EnterpriseIdChecker().IsEnterpriseSkypeUser(mri));
        }
    }
}
