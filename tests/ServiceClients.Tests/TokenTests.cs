/*
 * Tests the token providers and managers against a ScriptedHandler and a TestClock. Issue queues
 * one-hour token answers. Lifetimes builds the provider factory and the lifetime factory over the
 * same clock, so moving the clock both stamps receipt times and decides when a cached token is
 * renewed. The tests cover the user token request body, renewal timing, one manager per tenant
 * with eviction, and a failed request not being cached.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Skype.CallingApps.ServiceClients.SkypeToken;
using Microsoft.Skype.CallingApps.ServiceClients.TokenAuth;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServiceClients.Tests
{
    public class TokenTests
    {
        private class UserTokenConfig : ISkypeTokenProviderConfiguration
        {
            public string ClientId => null;
            public string ClientSecret => null;
            public Uri ServiceUri => new Uri("https://login.test/login/skypetoken");
            public string Scope => null;
            public string Resource => null;
            public string ContentType => "application/json";
            /// <summary>
            /// Doubled braces are literal braces for string formatting; {0}, {1} and {2} take the
            /// user name, the password hash and the scopes.
            /// </summary>
            public string BodyStringContentTemplate => "{{\"username\":\"{0}\",\"passwordHash\":\"{1}\",\"scopes\":\"{2}\"}}";
        }

        private class ServiceTokenConfig : ITokenProviderConfiguration<ServiceTokenConfig>
        {
            public string ClientId => "app";
            /// <summary>
            /// The &amp; and = show that form encoding escapes the secret, which appears as
            /// s%26%3dcret in the body.
            /// </summary>
            public string ClientSecret => "s&=cret";
            /// <summary>
            /// {0} takes the tenant; requests made without a tenant fill in common.
            /// </summary>
            public Uri ServiceUri => new Uri("https://login.test/{0}/oauth2/v2.0/token");
            public string Scope => "chat/.default";
            public string Resource => null;
        }

        private readonly ScriptedHandler handler = new ScriptedHandler();
        private readonly TestClock clock = new TestClock();

        private TokenLifetimeManagerFactory<ServiceTokenConfig> Lifetimes() =>
            new TokenLifetimeManagerFactory<ServiceTokenConfig>(
                new TokenProviderFactory<ServiceTokenConfig>(new ServiceTokenConfig(), this.handler.Factory<TokenProvider<ServiceTokenConfig>>(), Stand.Measurer, this.clock, Stand.Logger),
                this.clock,
                Stand.Logger);

        private ScriptedHandler Issue(params string[] accessTokens)
        {
            foreach (var accessToken in accessTokens)
            {
                // Each answer lives 3600 seconds, so a token issued at time zero expires one hour
                // later.
                this.handler.Then(HttpStatusCode.OK, $"{{\"token_type\":\"Bearer\",\"expires_in\":3600,\"access_token\":\"{accessToken}\"}}");
            }

            return this.handler;
        }

        [Fact]
        public async Task UserTokenIsRequestedWithThePasswordHash()
        {
            this.handler.Then(HttpStatusCode.OK, "{\"skypetoken\":\"st-1\",\"expiresIn\":86400}");
            var provider = new UserBasedSkypeTokenProvider(
                new SkypeTokenProvider(this.handler.Factory<ISkypeTokenProvider>(), Stand.Measurer, new UserTokenConfig(), this.clock, Stand.Logger),
                "alice", "alice-pass", "chat");

            // Expiry 86400 seconds becomes one day, the scope is the requested chat, and
            // receivedAt is the clock's time at the request.
            var (token, receivedAt) = await provider.RequestNewToken();

            Assert.Equal(("st-1", TimeSpan.FromDays(1), "chat"), (token.AccessToken, token.ExpiresIn, token.Scope));
            Assert.Equal(this.clock.CurrentUtcTime, receivedAt);
            var request = Assert.Single(this.handler.Sent);
            Assert.Equal("POST https://login.test/login/skypetoken", $"{request.Method} {request.Uri}");
            Assert.Equal("application/json", request.Header("Content-Type"));
            var body = JObject.Parse(request.Body);
            // The password itself is not sent. passwordHash carries a value derived from it, and
            // the test pins that value to an exact string.
            Assert.Equal(("alice", "6Fnnfe6Pd1Bbb1lAj5+sTl==", "chat"), ((string)body["username"], (string)body["passwordHash"], (string)body["scopes"]));
        }

        [Fact]
        public async Task ServiceTokenIsCachedUntilAMinuteBeforeItExpires()
        {
            Issue("t-1", "t-2");
            var manager = new TokenManager<ServiceTokenConfig>(Lifetimes());

            Assert.Equal("t-1", (await manager.Get()).AccessToken);
            // At 58 minutes two minutes remain, so the cached t-1 is returned without a request.
            this.clock.CurrentUtcTime += TimeSpan.FromMinutes(58);
            Assert.Equal("t-1", (await manager.Get()).AccessToken);
            // At 59 minutes only one minute remains, which triggers renewal, so t-2 is fetched.
            this.clock.CurrentUtcTime += TimeSpan.FromMinutes(1);
            Assert.Equal("t-2", (await manager.Get()).AccessToken);

            var request = this.handler.Sent[0];
            Assert.Equal(2, this.handler.Sent.Count);
            Assert.Equal("POST https://login.test/common/oauth2/v2.0/token", $"{request.Method} {request.Uri}");
            Assert.Equal("application/x-www-form-urlencoded; charset=utf-8", request.Header("Content-Type"));
            // Fields are form-encoded: the / in the scope becomes %2f and the secret is escaped.
            Assert.Equal("grant_type=client_credentials&client_id=app&client_secret=s%26%3dcret&scope=chat%2f.default", request.Body);
        }

        [Fact]
        public async Task EachTenantHasItsOwnManagerAndTheOldestIsEvicted()
        {
            Issue("t1-a", "t2-a", "t1-b", "common-a");
            // There is room for one tenant manager. Asking for tenant-2 evicts tenant-1, so
            // tenant-1's next call fetches a new token.
            var managers = new TokenManagerWithCache<ServiceTokenConfig>(Lifetimes(), 1);

            Assert.Equal("t1-a", (await managers.GetByTenant("tenant-1")).AccessToken);
            Assert.Equal("t1-a", (await managers.GetByTenant("tenant-1")).AccessToken);
            Assert.Equal("t2-a", (await managers.GetByTenant("tenant-2")).AccessToken);
            Assert.Equal("t1-b", (await managers.GetByTenant("tenant-1")).AccessToken);
            Assert.Equal("common-a", (await managers.Get()).AccessToken);

            // Segments[1] is the path segment filled from {0}, so this lists the tenant of each
            // request in order.
            Assert.Equal(
                new[] { "tenant-1", "tenant-2", "tenant-1", "common" },
                this.handler.Sent.Select(request => request.Uri.Segments[1].TrimEnd('/')));
        }

        [Fact]
        public async Task AFailedTokenRequestSurfacesAndIsNotCached()
        {
            this.handler.Then(HttpStatusCode.Unauthorized, "{\"error\":\"invalid_client\"}");
            Issue("t-1");
            var manager = new TokenManager<ServiceTokenConfig>(Lifetimes());

            // The 401 body reaches the caller in HttpException.Content.
            var error = await Assert.ThrowsAsync<Microsoft.Skype.CallingApps.ServiceClients.HttpException>(() => manager.EnsureHealthy());
            Assert.Contains("invalid_client", error.Content);
            // The next call asks again rather than reusing the failure, and gets the queued token.
            Assert.Equal("t-1", (await manager.Get()).AccessToken);
        }
    }
}
