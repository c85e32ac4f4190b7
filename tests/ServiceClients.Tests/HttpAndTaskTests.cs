/*
 * Tests the shared HTTP and task helpers: the failed-status check that keeps the response body,
 * request cloning, the timers and sleeper from the timer factory, the APM adapter, cancellation of
 * a wait, and logging of background task outcomes. Each test works on plain framework objects and
 * a recording logger. Timeouts make a timer that never ticks fail the test rather than hang it.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Skype.CallingApps.ServiceClients;
using Microsoft.Skype.CallingApps.ServiceClients.Timer;
using Xunit;

namespace ServiceClients.Tests
{
    public class HttpAndTaskTests
    {
        [Fact]
        public async Task AFailedStatusIsReportedWithItsBody()
        {
            var failed = new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent("boom") };

            // The failure wraps the response's own exception and keeps the response, its status
            // and its body; a 204 passes without throwing.
            var error = await Assert.ThrowsAsync<HttpException>(() => failed.EnsureSuccessStatusCodeExtended());
            await new HttpResponseMessage(HttpStatusCode.NoContent).EnsureSuccessStatusCodeExtended();

            Assert.Same(failed, error.Response);
            Assert.Equal(HttpStatusCode.InternalServerError, error.StatusCode);
            Assert.Equal("boom", error.Content);
            Assert.EndsWith("Content: 'boom'", error.Message);
            Assert.IsType<HttpRequestException>(error.InnerException);
        }

        [Fact]
        public async Task ACopiedRequestCarriesTheHeadersAndContent()
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "https://svc.test/a") { Version = HttpVersion.Version20, Content = new StringContent("body", Encoding.UTF8, "text/plain") };
            request.Headers.Add("X-Trace", new[] { "1", "2" });
            request.Content.Headers.Add("Content-Language", "en");

            // Without arguments the copy keeps the method, URI and version; the second overload
            // swaps in a new method and URI but still copies the body.
            var copy = await request.CloneAsync();
            var moved = await request.CloneAsync(HttpMethod.Put, new Uri("https://svc.test/b"));

            // The content is a new object with the same text and content headers.
            Assert.NotSame(request.Content, copy.Content);
            Assert.Equal((HttpMethod.Post, request.RequestUri, HttpVersion.Version20), (copy.Method, copy.RequestUri, copy.Version));
            Assert.Equal(new[] { "1", "2" }, copy.Headers.GetValues("X-Trace"));
            Assert.Equal("body", await copy.Content.ReadAsStringAsync());
            Assert.Equal(request.Content.Headers.ToString(), copy.Content.Headers.ToString());
            Assert.Equal((HttpMethod.Put, "https://svc.test/b"), (moved.Method, moved.RequestUri.AbsoluteUri));
            Assert.Equal("body", await moved.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task TheOverlappingTimerRunsItsHandlerWithItsState()
        {
            var ticks = new SemaphoreSlim(0);
            object seen = null;
            // Zero due time and a 10 ms period; waiting for three releases shows the handler keeps
            // firing, each time with the state passed at creation.
            using (new TimerAdapterFactory().CreateTimer((sender, e) => { seen = e.State; ticks.Release(); }, "state", TimeSpan.Zero, TimeSpan.FromMilliseconds(10), Stand.Logger))
            {
                for (int tick = 0; tick < 3; tick++)
                {
                    Assert.True(await ticks.WaitAsync(TimeSpan.FromSeconds(5)));
                }
            }

            Assert.Equal("state", seen);
        }

        [Fact]
        public async Task TheSequentialTimerNeverOverlapsAndOutlivesAFailingRun()
        {
            // running counts runs in progress, most keeps the peak of that count, and runs counts
            // finished delays.
            int running = 0, most = 0, runs = 0;
            var done = new TaskCompletionSource<bool>();
            var logger = new RecordingLogger();
            using (new TimerAdapterFactory().CreateSequentialTimer(
                async (sender, e, cancellationToken) =>
                {
                    // A 20 ms run against a 1 ms period would overlap on a plain timer; a peak of
                    // 1 shows each run waits for the previous one.
                    most = Math.Max(most, Interlocked.Increment(ref running));
                    await Task.Delay(20);
                    Interlocked.Decrement(ref running);
                    // The first run throws after its decrement, so the running count stays
                    // balanced while the timer has to survive the exception.
                    if (Interlocked.Increment(ref runs) == 1)
                    {
                        throw new InvalidOperationException("first run fails");
                    }

                    if (runs == 4)
                    {
                        done.TrySetResult((string)e.State == "s");
                    }
                },
                "s", TimeSpan.Zero, TimeSpan.FromMilliseconds(1), CancellationToken.None, logger))
            {
                // Ten seconds bounds the wait, so a stalled timer fails the test instead of
                // hanging it.
                Assert.Same(done.Task, await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromSeconds(10))));
            }

            Assert.True(done.Task.Result);
            Assert.Equal(1, most);
            // The thrown exception is logged at Error level, and reaching the fourth run shows the
            // timer went on after it.
            Assert.Contains(logger.Lines, line => line.level == "Error" && line.exception?.Message == "first run fails");
        }

        [Fact]
        public async Task TheSynchronousSequentialTimerRunsUntilDisposedAndTheSleeperWaits()
        {
            var ticks = new SemaphoreSlim(0);
            var timer = new TimerAdapterFactory().CreateSequentialTimer((sender, e) => ticks.Release(), null, TimeSpan.Zero, TimeSpan.FromMilliseconds(5), Stand.Logger);
            Assert.True(await ticks.WaitAsync(TimeSpan.FromSeconds(5)));
            Assert.True(await ticks.WaitAsync(TimeSpan.FromSeconds(5)));
            timer.Dispose();
            // After Dispose the timer refuses to be rescheduled.
            Assert.Throws<ObjectDisposedException>(() => timer.Change(TimeSpan.Zero, TimeSpan.Zero));

            var sleeper = new Sleeper();
            await sleeper.Delay(TimeSpan.FromMilliseconds(1), CancellationToken.None);
            // An already-cancelled token ends the one-minute delay with TaskCanceledException.
            await Assert.ThrowsAsync<TaskCanceledException>(() => sleeper.Delay(TimeSpan.FromMinutes(1), new CancellationToken(true)));
        }

        [Fact]
        public async Task ToApmHandsTheStateAndTheOutcomeToTheCallback()
        {
            var called = new TaskCompletionSource<IAsyncResult>();
            var failing = Task.FromException(new InvalidOperationException("failed"));

            // The proxy task carries the given state and is the IAsyncResult handed to the
            // callback; the original failure comes through as the proxy's exception.
            var proxy = (Task)failing.ToApm(result => called.TrySetResult(result), "state");
            var seen = await called.Task;

            Assert.Same(proxy, seen);
            Assert.Equal("state", seen.AsyncState);
            Assert.IsType<InvalidOperationException>(Assert.Single(proxy.Exception.InnerExceptions));

            var own = new TaskFactory().StartNew(_ => { }, "mine");
            // A task whose own state already matches is returned as it is, and a null callback is
            // accepted.
            Assert.Same(own, own.ToApm(null, "mine"));
        }

        [Fact]
        public async Task WithCancellationStopsWaitingButGivesTheResultWhenFirst()
        {
            var never = new TaskCompletionSource<int>();
            var cancellation = new CancellationTokenSource();
            // The wrapped task never completes, so only the cancellation can end the wait.
            var waiting = never.Task.WithCancellation(cancellation.Token);
            cancellation.Cancel();

            await Assert.ThrowsAsync<OperationCanceledException>(() => waiting);
            Assert.Equal(7, await Task.FromResult(7).WithCancellation(CancellationToken.None));
            await Task.CompletedTask.WithCancellation(new CancellationTokenSource().Token);
        }

        [Fact]
        public async Task WithCancellationThrowsTheFailedTasksOwnException()
        {
            // A failed task surfaces its own exception type, not a wrapper, whether or not it has
            // a result.
            await Assert.ThrowsAsync<InvalidOperationException>(() => Task.FromException(new InvalidOperationException()).WithCancellation(CancellationToken.None));
            await Assert.ThrowsAsync<TimeoutException>(() => Task.FromException<int>(new TimeoutException()).WithCancellation(CancellationToken.None));
        }

        [Fact]
        public async Task ABackgroundTaskFailureOrCancellationIsLogged()
        {
            var logger = new RecordingLogger();

            await Task.FromException(new InvalidOperationException("lost")).LogBackgroundTaskResult(logger);
            await Task.FromCanceled(new CancellationToken(true)).LogBackgroundTaskResult(logger);
            await Task.CompletedTask.LogBackgroundTaskResult(logger);

            // A failure logs at Error and a cancellation at Warning, while a successful task logs
            // nothing; the logged exception wraps the original one.
            Assert.Equal(new[] { "Error", "Warning" }, logger.Lines.Select(line => line.level));
            Assert.Equal("lost", logger.Lines[0].exception.InnerException.Message);
        }
    }
}
