using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Skype.CallingApps.Logging.Obfuscation;
using Microsoft.Skype.CallingApps.ServiceClients;
using Microsoft.Skype.CallingApps.ServiceClients.ChatService;
using Microsoft.Skype.CallingApps.ServiceClients.IC3PubSubClient;
using Microsoft.Skype.CallingApps.ServiceClients.IC3RuntimeClient;
using Microsoft.Skype.CallingApps.ServiceClients.OptionsService;
using Microsoft.Skype.CallingApps.ServiceClients.PptThumbnailService;
using Microsoft.Skype.CallingApps.ServiceClients.SchedulerService;
using Microsoft.Skype.CallingApps.ServiceClients.SkypeConsumerAvatar;
using Microsoft.Skype.CallingApps.ServiceClients.SkypeProfileService;
using Microsoft.Skype.CallingApps.ServiceClients.TeamsMiddleTier;
using Microsoft.Skype.CallingApps.ServiceClients.TokenAuth;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServiceClients.Tests
{
    public class PiiFilterTests
    {
        private static readonly IObfuscator Obfuscator = Stand.Obfuscator;

        /// <summary>
        /// Builds the masked form a filter is expected to produce, so the asserts compare exact
        /// strings.
        /// </summary>
        private static string O(object value, ObfuscationTag tag) => Obfuscator.Obfuscate(value, tag);

        /// <summary>
        /// The hash part of a masked value, which survives URL encoding.
        /// </summary>
        private static string Hash(object value, ObfuscationTag tag) => O(value, tag).Split(':')[1];

        /// <summary>
        /// Single demands that the client return exactly one URI filter; its evaluator gets the
        /// whole URI and returns the masked text.
        /// </summary>
        private static string Uri(IEnumerable<PiiFilter<Uri>> filters, string uri) => filters.Single().MatchEvaluator(new Uri(uri));

        /// <summary>
        /// Picks the first filter whose MatchableSubstring equals the header name and hands it all
        /// the values of that header at once.
        /// </summary>
        private static string Header(IEnumerable<PiiFilter<IEnumerable<string>>> filters, string name, params string[] values) =>
            filters.First(filter => filter.MatchableSubstring == name).MatchEvaluator(values);

        /// <summary>
        /// For JSON filters, MatchableSubstring is a JSONPath. Each filter in turn masks every
        /// token it selects, so later filters see the output of earlier ones.
        /// </summary>
        private static JToken Json(IEnumerable<JsonPiiFilter> filters, string json)
        {
            JToken root = JToken.Parse(json);
            foreach (var filter in filters)
            {
                // ToList gathers the matches first, since replacing tokens while SelectTokens is
                // still walking the tree would change the tree it walks.
                foreach (var token in root.SelectTokens(filter.MatchableSubstring).ToList())
                {
                    var masked = filter.MatchEvaluator(token);
                    // A path that selects the root gives a token with no parent, which Replace
                    // cannot act on, so the root itself is swapped.
                    if (token == root)
                    {
                        root = masked;
                    }
                    else
                    {
                        token.Replace(masked);
                    }
                }
            }

            return root;
        }

        [Fact]
        public void UriFiltersMaskTheIdentifiersTheyName()
        {
            // Both the conversation id in the path and the from value in the query are masked.
            string chat = Uri(ChatServiceClient<FixedTokenManager, ChatServiceClientTests.ChatConfig>.GetPiiUriFilters(Obfuscator), "https://chat.test/v1/users/ME/conversations/19:t/messages?from=19:t");
            Assert.Equal($"https://chat.test/v1/users/ME/conversations/{O("19:t", ObfuscationTag.ServiceIdentifiableIdentifier)}/messages?from={O("19:t", ObfuscationTag.ServiceIdentifiableIdentifier)}", chat);
            // The filter names only conversation URIs, so a threads URI passes unchanged.
            Assert.Equal("https://chat.test/v1/threads/19:t", Uri(ChatServiceClient<FixedTokenManager, ChatServiceClientTests.ChatConfig>.GetPiiUriFilters(Obfuscator), "https://chat.test/v1/threads/19:t"));

            Assert.Equal($"https://options.test/options/v1/users/{O("8:alice", ObfuscationTag.SkypeUserId)}/options/consent", Uri(OptionsServiceClient.GetPiiUriFilters(Obfuscator), "https://options.test/options/v1/users/8:alice/options/consent"));
            Assert.Equal($"https://avatars.test/v1/avatars/{O("alice", ObfuscationTag.Pid)}/public?size=m", Uri(SkypeConsumerAvatarClient<FilterConfig>.GetPiiUriFilters(Obfuscator), "https://avatars.test/v1/avatars/alice/public?size=m"));
            Assert.Equal($"https://profiles.test/profile/v1/users/{O("bob", ObfuscationTag.Identity)}/displayname", Uri(SkypeProfileServiceClient<FilterConfig>.GetPiiUriFilters(Obfuscator), "https://profiles.test/profile/v1/users/bob/displayname"));

            // The display name is masked as it appears in the query, with its "+" kept, while size
            // is left alone.
            string middleTier = Uri(TeamsMiddleTierClient<FilterConfig>.GetPiiUriFilters(Obfuscator), "https://mt.test/api/users/8:orgid:abc/profilepicture?displayName=Carol+Contoso&size=HR64x64");
            Assert.Equal($"https://mt.test/api/users/{O("8:orgid:abc", ObfuscationTag.Identity)}/profilepicture?displayName={O("Carol+Contoso", ObfuscationTag.Identity)}&size=HR64x64", middleTier);

            string scheduler = Uri(SchedulerServiceClient.GetPiiUriFilters(Obfuscator, Stand.Logger), "https://scheduler.test/teams/v1/meetings/joinUrl?joinUrl=https%3a%2f%2fmeet.test%2fl%2fx&keep=1");
            Assert.StartsWith("https://scheduler.test/teams/v1/meetings/joinUrl?joinUrl=", scheduler);
            Assert.Contains(Hash("https://meet.test/l/x", ObfuscationTag.Attribute), scheduler);
            Assert.DoesNotContain("meet.test", scheduler);
            Assert.EndsWith("&keep=1", scheduler);

            // The url query holds a second URI whose host, path and tempauth value are each masked
            // on their own: host and path as DataObject and the token as AccessToken. The input
            // parameter stays as it was.
            string thumbnail = Uri(PPTThumbnailServiceClient<FilterConfig>.GetPiiUriFilters(Obfuscator), "https://thumbs.test/document/export/thumbnail?url=https%3a%2f%2ffiles.example.test%2fsites%2fdeck.pptx%3ftempauth%3dsecret&input=pptx");
            Assert.Contains(Hash("secret", ObfuscationTag.AccessToken), thumbnail);
            Assert.Contains(Hash("sites/deck.pptx", ObfuscationTag.DataObject), thumbnail);
            Assert.Contains(Hash("files.example.test", ObfuscationTag.DataObject), thumbnail);
            Assert.DoesNotContain("example", thumbnail);
            Assert.DoesNotContain("secret", thumbnail);
            Assert.EndsWith("&input=pptx", thumbnail);
        }

        [Fact]
        public void HeaderFiltersMaskCredentialsAndUsers()
        {
            var chat = ChatServiceClient<FixedTokenManager, ChatServiceClientTests.ChatConfig>.GetPiiHeaderFilters(Obfuscator).ToList();
            Assert.Equal(O("accessToken=t", ObfuscationTag.CredentialData), Header(chat, "Authentication", "accessToken=t"));
            // Two OnBehalfOf values are joined with a comma and masked as one string.
            Assert.Equal(O("8:alice,8:bob", ObfuscationTag.ServiceIdentifiableIdentifier), Header(chat, "OnBehalfOf", "8:alice", "8:bob"));
            // In Location only the conversation id is masked, as in the URI filter.
            Assert.Equal($"https://chat.test/v1/users/ME/conversations/{O("19:t", ObfuscationTag.ServiceIdentifiableIdentifier)}/messages/5", Header(chat, "Location", "https://chat.test/v1/users/ME/conversations/19:t/messages/5"));
            // The same Authorization value is tagged Attribute by the scheduler filter and Secret
            // by the middle-tier filter.
            Assert.Equal(O("Bearer t", ObfuscationTag.Attribute), Header(SchedulerServiceClient.GetPiiHeaderFilters(Obfuscator), "Authorization", "Bearer t"));
            Assert.Equal(O("Bearer t", ObfuscationTag.Secret), Header(TeamsMiddleTierClient<FilterConfig>.GetPiiHeaderFilters(Obfuscator), "Authorization", "Bearer t"));
        }

        [Fact]
        public void JsonBodyFiltersMaskWhatTheyNameAndKeepTheRest()
        {
            // A local shorthand for the tag the chat filters use for identifiers and names.
            string Sii(string value) => O(value, ObfuscationTag.ServiceIdentifiableIdentifier);

            var chat = Json(ChatServiceClient<FixedTokenManager, ChatServiceClientTests.ChatConfig>.GetTeamsPiiJsonBodyFilters(Obfuscator),
                "{'id':'1','content':'secret','from':'https://chat.test/v1/users/ME/contacts/8:alice','imdisplayname':'Alice','messages':'https://chat.test/v1/users/ME/conversations/19:t/messages','kept':'yes','members':[{'friendlyName':'Bob','userLink':'https://chat.test/v1/users/8:bob'}]}");
            // The Teams chat filters mask id and content whole, as CredentialData.
            Assert.Equal(O("1", ObfuscationTag.CredentialData), (string)chat["id"]);
            Assert.Equal(O("secret", ObfuscationTag.CredentialData), (string)chat["content"]);
            // URL values keep their text, and only their id segment is masked.
            Assert.Equal($"https://chat.test/v1/users/ME/contacts/{Sii("8:alice")}", (string)chat["from"]);
            Assert.Equal(Sii("Alice"), (string)chat["imdisplayname"]);
            Assert.Equal($"https://chat.test/v1/users/ME/conversations/{Sii("19:t")}/messages", (string)chat["messages"]);
            Assert.Equal(Sii("Bob"), (string)chat["members"][0]["friendlyName"]);
            Assert.Equal($"https://chat.test/v1/users/{Sii("8:bob")}", (string)chat["members"][0]["userLink"]);
            // A property that no filter names is left as it was.
            Assert.Equal("yes", (string)chat["kept"]);
            // The non-Teams chat filters leave id as it was, unlike the Teams ones above.
            Assert.Equal("1", (string)Json(ChatServiceClient<FixedTokenManager, ChatServiceClientTests.ChatConfig>.GetPiiJsonBodyFilters(Obfuscator), "{'id':'1'}")["id"]);

            // name and is_default are kept, while the strings under value are masked as
            // SkypeUserId, including one inside an array element.
            var option = Json(OptionsServiceClient.GetPiiJsonBodyFilters(Obfuscator), "{'name':'consent','is_default':false,'value':{'who':'8:alice','list':[{'x':'y'}]}}");
            Assert.Equal(("consent", false), ((string)option["name"], (bool)option["is_default"]));
            Assert.Equal(O("8:alice", ObfuscationTag.SkypeUserId), (string)option["value"]["who"]);
            Assert.Equal(O("y", ObfuscationTag.SkypeUserId), (string)option["value"]["list"][0]["x"]);

            // Inside cartUrl each query value is masked with its own tag: meetingid as Attribute
            // and token as Pid, while keep=1 stays.
            var scheduler = Json(SchedulerServiceClient.GetTeamsPiiJsonBodyFilters(Stand.Logger, Obfuscator), "{'subject':'Plans','cartCapability':{'cartKey':'k','cartUrl':'https://cart.test/c?meetingid=m-42&token=t-9&keep=1'}}");
            Assert.Equal(O("Plans", ObfuscationTag.Attribute), (string)scheduler["subject"]);
            Assert.Equal(O("k", ObfuscationTag.Attribute), (string)scheduler["cartCapability"]["cartKey"]);
            string cartUrl = (string)scheduler["cartCapability"]["cartUrl"];
            Assert.Contains(Hash("m-42", ObfuscationTag.Attribute), cartUrl);
            Assert.Contains(Hash("t-9", ObfuscationTag.Pid), cartUrl);
            Assert.Contains("keep=1", cartUrl);

            // The owner ids are masked and the call id is kept.
            var recording = Json(IC3PubSubClient<PubSubConfigForFilters>.GetPiiJsonBodyFilters(Obfuscator), "{'ownerOID':'oid','ownerTID':'tid','callId':'c'}");
            Assert.Equal((O("oid", ObfuscationTag.SkypeUserId), O("tid", ObfuscationTag.SkypeUserId), "c"), ((string)recording["ownerOID"], (string)recording["ownerTID"], (string)recording["callId"]));
            var runtime = Json(IC3RuntimeClient<RuntimeConfigForFilters>.GetTeamsPiiJsonBodyFilters(Obfuscator), "{'ids':[{'mri':'8:alice','tenantHint':'t'}]}");
            Assert.Equal((O("8:alice", ObfuscationTag.SkypeUserId), "t"), ((string)runtime["ids"][0]["mri"], (string)runtime["ids"][0]["tenantHint"]));
            // access_token is masked as TeamsAccountToken, while expires_in stays the number 3600.
            var token = Json(TokenProvider<TokenConfigForFilters>.GetTeamsPiiJsonBodyFilters(Obfuscator), "{'access_token':'secret','expires_in':3600}");
            Assert.Equal((O("secret", ObfuscationTag.TeamsAccountToken), 3600), ((string)token["access_token"], (int)token["expires_in"]));
            // Only the first element of value has its displayName and emails masked; Dan in the
            // second element keeps its text.
            var middleTier = Json(TeamsMiddleTierClient<FilterConfig>.GetPiiJsonBodyFilters(Obfuscator), "{'value':[{'displayName':'Carol','emails':['c@x.test']},{'displayName':'Dan'}]}");
            Assert.Equal(O("Carol", ObfuscationTag.Identity), (string)middleTier["value"][0]["displayName"]);
            Assert.Equal(O("c@x.test", ObfuscationTag.Identity), (string)middleTier["value"][0]["emails"][0]);
            Assert.Equal("Dan", (string)middleTier["value"][1]["displayName"]);
        }

        [Fact]
        public void TeamsJsonBodyFiltersKeepAGetMessagesArrayAndMaskInsideIt()
        {
            // A Teams get-messages answer holds an array of messages. The filters must keep it an
            // array of the same length and mask inside each element.
            var answer = Json(ChatServiceClient<FixedTokenManager, ChatServiceClientTests.ChatConfig>.GetTeamsPiiJsonBodyFilters(Obfuscator),
                "{'messages':[{'imdisplayname':'Alice','content':'secret'},{'imdisplayname':'Bob','content':'hello'}],'_metadata':{'backwardLink':'x'}}");
            var messages = Assert.IsType<JArray>(answer["messages"]);
            Assert.Equal(2, messages.Count);
            Assert.Equal((O("Alice", ObfuscationTag.ServiceIdentifiableIdentifier), O("secret", ObfuscationTag.CredentialData)), ((string)messages[0]["imdisplayname"], (string)messages[0]["content"]));
            Assert.Equal(O("Bob", ObfuscationTag.ServiceIdentifiableIdentifier), (string)messages[1]["imdisplayname"]);
        }

        /// <summary>
        /// The static filter getters on generic clients need only a config type argument. These
        /// types fill that argument and are never built in these tests, so their members return
        /// null.
        /// </summary>
        public class FilterConfig : ISkypeConsumerAvatarConfig, ISkypeProfileServiceConfig, ITeamsMiddleTierConfig, IPPTThumbnailServiceConfig
        {
            public Uri AvatarImageServiceUri => null;
            public Uri SkypeProfileServiceUri => null;
            public string CallerIdentity => null;
            public Uri MiddleTierServiceUri => null;
            public string UserInfoRetrievalPath => null;
            public string UserInfoRetrievalQuery => null;
            public string TeamsAvatarRetrievalPath => null;
            public string TeamsAvatarRetrievalQuery => null;
            public PptThumbnailServiceApiVersion ApiVersion => PptThumbnailServiceApiVersion.V1;
            public Uri ServiceUri => null;
            public ISet<string> SupportedExtensions => null;
            public IDictionary<string, string> DownloadHeaders => null;
        }

        public class PubSubConfigForFilters : IIC3PubSubClientConfiguration
        {
            public bool Enabled => true;
            public string PartnerName => null;
            public Uri ServiceUri => null;
        }

        public class RuntimeConfigForFilters : IIC3RuntimeServiceConfig
        {
            public Uri ServiceUri => null;
        }

        public class TokenConfigForFilters : ITokenProviderConfiguration<TokenConfigForFilters>
        {
            public string ClientId => null;
            public string ClientSecret => null;
            public Uri ServiceUri => null;
            public string Scope => null;
            public string Resource => null;
        }
    }
}
