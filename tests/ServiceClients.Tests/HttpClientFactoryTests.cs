/*
 * Checks how clients built by HttpClientFactory follow redirects and how RetryHandler repeats
 * failed tries. Each test queues answers with Then on a ScriptedHandler, which hands them out one
 * per request in order. The test then reads the requests recorded in Sent to count the tries and
 * see what was sent.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Skype.CallingApps.ServiceClients;
using Microsoft.Skype.CallingApps.ServiceClients.HttpClient;
using Xunit;

namespace ServiceClients.Tests
{
    public class HttpClientFactoryTests
    {
        /// <summary>
        /// Four answers are queued for two calls. The first GET is led through a 302 with an
        /// absolute Location and a 301 with a relative one to the 200 "done". The second GET meets
        /// a 307 that has no Location, which must fail.
        /// </summary>
        [Fact]
        public async Task RedirectsAreFollowedAndARedirectWithoutLocationFails()
        {
            // Keeps the 301 answer so the test can show that its content was disposed once the
            // redirect was followed.
            HttpResponseMessage relative = null;
            var handler = new ScriptedHandler()
                .Then(HttpStatusCode.Found, headers: ("Location", "https://other.test/moved"))
                .Then(_ => relative = new HttpResponseMessage(HttpStatusCode.Moved) { Content = new StringContent("moved"), Headers = { Location = new Uri("/here?q=1", UriKind.Relative) } })
                .Then(HttpStatusCode.OK, "done")
                .Then(HttpStatusCode.TemporaryRedirect);
            var client = handler.Factory<HttpClientFactoryTests>().GetClient();

            Assert.Equal("done", await client.GetStringAsync("https://first.test/start"));
            Assert.Equal("https://other.test/moved", handler.Sent[1].Uri.AbsoluteUri);
            Assert.Equal("https://other.test/here?q=1", handler.Sent[2].Uri.AbsoluteUri);
            await Assert.ThrowsAsync<ObjectDisposedException>(() => relative.Content.ReadAsStringAsync());
            await Assert.ThrowsAsync<HttpRequestException>(() => client.GetAsync("https://first.test/again"));
        }

        /// <summary>
        /// retryCount counts the tries after the first: 1 allows at most two sends and 2 allows
        /// three.
        /// </summary>
        private static System.Net.Http.HttpClient RetryingClient(ScriptedHandler handler, int retryCount) =>
            new HttpClientFactory<HttpClientFactoryTests>(handler, new RetryHandler(new RetryHandlerSettings(retryCount, TimeSpan.FromMilliseconds(200)))).GetClient();

        [Fact]
        public async Task RetryHandlerTriesA5xxAgainAndReturnsTheLastAnswer()
        {
            var handler = new ScriptedHandler()
                .Then(HttpStatusCode.ServiceUnavailable).Then(HttpStatusCode.OK, "ok")
                .Then(HttpStatusCode.BadGateway).Then(HttpStatusCode.BadGateway);
            var client = RetryingClient(handler, 1);

            var response = await client.PostAsync("https://svc.test/a", new StringContent("payload"));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // Both sends carry the body, so the retried POST sends its content again.
            Assert.Equal(new[] { "payload", "payload" }, new[] { handler.Sent[0].Body, handler.Sent[1].Body });

            Assert.Equal(HttpStatusCode.BadGateway, (await client.GetAsync("https://svc.test/b")).StatusCode);
            // Two sends are for the POST and two for the GET, whose two 502s with one retry end in
            // the last 502 being returned.
            Assert.Equal(4, handler.Sent.Count);
        }

        [Fact]
        public async Task RetryHandlerThrowsHttpTimeoutWhenEveryTryTimesOut()
        {
            var handler = new ScriptedHandler().Then(_ => null).Then(_ => null).Then(_ => null);
            var client = RetryingClient(handler, 2);

            // With retryCount 2, all three tries (1 + 2) end without an answer, and the caller
            // gets HttpTimeoutException.
            await Assert.ThrowsAsync<HttpTimeoutException>(() => client.GetAsync("https://svc.test/slow"));
            Assert.Equal(3, handler.Sent.Count);
        }

        [Fact]
        public async Task RetryHandlerStopsAtOnceWhenTheCallerCancels()
        {
            var caller = new CancellationTokenSource();
            // The first try cancels the caller's token, so the queued OK must never be reached,
            // which Assert.Single checks.
            var handler = new ScriptedHandler().Then(_ => { caller.Cancel(); return null; }).Then(HttpStatusCode.OK);
            var client = RetryingClient(handler, 3);

            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.GetAsync("https://svc.test/c", caller.Token));
            Assert.Single(handler.Sent);
        }
    }
}
