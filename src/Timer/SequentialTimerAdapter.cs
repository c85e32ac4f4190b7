/*
 * Timer whose handler runs do not overlap. After an initial delay it invokes the handler, waits
 * for it to finish, then waits the period before the next run. The loop starts in the constructor
 * as a background task whose faults are logged. It stops once the linked cancellation source is
 * cancelled by Dispose or by the caller's token. Handler errors are logged and do not stop the
 * loop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Skype.CallingApps.Logging;

namespace Microsoft.Skype.CallingApps.ServiceClients.Timer
{
    internal class SequentialTimerAdapter : ITimer
    {
        private readonly TimerEventHandlerAsync timerEventHandlerAsync;
        /// <summary>
        /// Linked to the caller's token, so either that token or Dispose ends the loop.
        /// </summary>
        private readonly CancellationTokenSource combinedCancellationTokenSource;
        private readonly object state;
        private readonly ILogger logger;
        private TimeSpan dueTime;
        private TimeSpan period;
        /// <summary>
        /// 0 while live and 1 after Dispose; it is set with Interlocked so the body of Dispose runs
        /// once.
        /// </summary>
        private int disposed;

        /// <summary>
        /// The synchronous-handler form has no external token, so only Dispose stops it.
        /// </summary>
        public SequentialTimerAdapter(TimerEventHandler timerEventHandler, object state, TimeSpan dueTime, TimeSpan period, ILogger logger)
            : this(ToTimerEventHandlerAsync(timerEventHandler), state, dueTime, period, CancellationToken.None, logger)
        {
        }

        public SequentialTimerAdapter(TimerEventHandlerAsync timerEventHandlerAsync, object state, TimeSpan dueTime, TimeSpan period, CancellationToken cancellationToken, ILogger logger)
        {
            this.timerEventHandlerAsync = timerEventHandlerAsync;
            this.state = state;
            this.dueTime = dueTime;
            this.period = period;
            this.logger = logger;
            this.combinedCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            this.MainLoop().LogBackgroundTaskResult(logger);
        }

        public bool Change(TimeSpan newDueTime, TimeSpan newPeriod)
        {
            if (this.disposed == 1)
            {
                throw new ObjectDisposedException(nameof(SequentialTimerAdapter));
            }

            // period is read again at each wait, so a new period applies from the next wait
            // onward.
            this.dueTime = newDueTime;
            this.period = newPeriod;

            return true;
        }

        public void Dispose()
        {
            if (Interlocked.CompareExchange(ref this.disposed, 1, 0) == 1)
            {
                return;
            }

            using (this.combinedCancellationTokenSource)
            {
                this.combinedCancellationTokenSource.Cancel();
            }
        }

        private async Task MainLoop()
        {
            // After Dispose has disposed the source, reading Token throws ObjectDisposedException,
            // which the outer catch treats as a normal stop.
            try
            {
                if (this.combinedCancellationTokenSource.IsCancellationRequested)
                {
                    return;
                }

                try
                {
                    // A cancelled first delay is swallowed; the loop below then sees the
                    // cancellation and exits without running the handler.
                    await Task.Delay(this.dueTime, this.combinedCancellationTokenSource.Token);
                }
                catch (TaskCanceledException)
                {
                    // no-op
                }

                await InnerLoop();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Runs the timer event asynchronously once and then wait period time until the next run.
        /// The next run will only start when the timerEventHandlerAsync finished the previous task - even after the wait time has passed.
        /// </summary>
        private async Task InnerLoop()
        {
            while (!this.combinedCancellationTokenSource.IsCancellationRequested)
            {
                try
                {
                    // Awaited, so the next run cannot begin before this one finishes; with a 3 s
                    // handler and a 10 s period, runs start about 13 s apart.
                    await this.timerEventHandlerAsync(
                        this,
                        new TimerEventArgs(this.state),
                        this.combinedCancellationTokenSource.Token);
                }
                catch (TaskCanceledException)
                {
                }
                catch (Exception exception)
                {
                    // Failures while logging are swallowed so they cannot end the loop.
                    try
                    {
                        this.logger.Error(exception, "Exception during timer execution");
                    }
                    catch
                    {
                        // no-op
                    }
                }

                try
                {
                    await Task.Delay(this.period, this.combinedCancellationTokenSource.Token);
                }
                catch (TaskCanceledException)
                {
                }
            }
        }

        private static TimerEventHandlerAsync ToTimerEventHandlerAsync(TimerEventHandler timerEventHandler)
        {
            // Runs the synchronous handler on the thread pool; the token only keeps Task.Run from
            // starting it once cancelled.
            return (sender, arg, ct) => Task.Run(() => timerEventHandler(sender, arg), ct);
        }
    }
}
