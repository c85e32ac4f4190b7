/*
 * Tests how the health check manager caches the outcome of checking the chat client, measured
 * against a test clock. The config allows two attempts per check, a one-minute timeout after a
 * failure and five minutes after a success. The test advances time and counts requests to show
 * when a check really goes out.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Skype.CallingApps.ServiceClients.ChatService;
using Microsoft.Skype.CallingApps.ServiceClients.Healthcheck;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServiceClients.Tests
{
    public class HealthCheckTests
    {
        private class HealthConfig : IHealthCheckManagerConfiguration
        {
            public TimeSpan TimeoutOnHealthy => TimeSpan.FromMinutes(5);
            public TimeSpan TimeoutOnUnhealthy => TimeSpan.FromMinutes(1);
            public int MaxAttempts => 2;
            public bool WriteErrorMessages => false;
        }

        [Fact]
        public async Task FailureIsCachedUntilTheUnhealthyTimeoutAndMarkSuccessfulClearsIt()
        {
            // Replies in order: two failures for the first check, a failure then a success for the
            // retry, and two errors for the check after the healthy period.
            var handler = new ScriptedHandler()
                .Then(HttpStatusCode.ServiceUnavailable).Then(HttpStatusCode.ServiceUnavailable)
                .Then(HttpStatusCode.ServiceUnavailable).Then(HttpStatusCode.OK)
                .Then(HttpStatusCode.InternalServerError).Then(HttpStatusCode.InternalServerError);
            var clock = new TestClock();
            var chat = new ChatServiceClient<FixedTokenManager, ChatServiceClientTests.ChatConfig>(
                new ChatServiceClientTests.ChatConfig(), new FixedTokenManager("tok"), handler.Factory<IChatServiceClient<ChatServiceClientTests.ChatConfig>>(),
                Stand.Measurer, Stand.Logger, Stand.Obfuscator, clock);
            var manager = new HealthCheckManager(new IHealthCheckable[] { chat }, new HealthConfig(), clock);

            var failure = await Assert.ThrowsAsync<HealthCheckException>(() => manager.EnsureHealthy());
            // The failure message is JSON listing each failed checkable with its type name, the
            // attempts made and the exception type.
            var failed = (JObject)JObject.Parse(failure.Message)["failed"][0];
            Assert.Equal("ChatServiceClient`2", (string)failed["name"]);
            Assert.Equal(2, (int)failed["attempts"]);
            Assert.Equal("HttpException", (string)failed["exception"]);
            Assert.Equal("https://chat.test/health", handler.Sent[0].Uri.AbsoluteUri);

            // 59 seconds is inside the one-minute unhealthy timeout, so the cached failure is
            // thrown without a request.
            clock.CurrentUtcTime += TimeSpan.FromSeconds(59);
            await Assert.ThrowsAsync<HealthCheckException>(() => manager.EnsureHealthy());
            Assert.Equal(2, handler.Sent.Count);

            // At 61 seconds the check runs again: one 503 and then the OK, two attempts in all.
            clock.CurrentUtcTime += TimeSpan.FromSeconds(2);
            await manager.EnsureHealthy();
            Assert.Equal(4, handler.Sent.Count);
            Assert.False(manager.IsExpired);

            clock.CurrentUtcTime += TimeSpan.FromMinutes(6);
            await Assert.ThrowsAsync<HealthCheckException>(() => manager.EnsureHealthy());
            // MarkSuccessful records health without a request, so the next EnsureHealthy sends
            // nothing and the count stays at six.
            await manager.MarkSuccessful();
            await manager.EnsureHealthy();
            Assert.Equal(6, handler.Sent.Count);

            var caller = new CancellationTokenSource();
            // The handler cancels the caller's token during the request. The check then throws and
            // leaves the state expired, and the next call uses the queued OK.
            handler.Then(_ => { caller.Cancel(); return null; }).Then(HttpStatusCode.OK);
            clock.CurrentUtcTime += TimeSpan.FromMinutes(6);
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => manager.EnsureHealthy(caller.Token));
            Assert.Equal(7, handler.Sent.Count);
            Assert.True(manager.IsExpired);
            await manager.EnsureHealthy();
        }
    }
}
