/*
 * Adapts System.Threading.Timer to ITimer. The timer starts in the constructor, and each tick
 * calls the handler with this adapter as sender and a TimerEventArgs holding the state. Change and
 * Dispose pass straight through to the inner timer.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Microsoft.Skype.CallingApps.Logging;

namespace Microsoft.Skype.CallingApps.ServiceClients.Timer
{
    [ExcludeFromCodeCoverage]
    internal class ThreadingTimerAdapter : ITimer, IDisposable
    {
        private readonly TimerEventHandler timerEventHandler;
        private readonly ILogger logger;

        private readonly System.Threading.Timer timer;

        public ThreadingTimerAdapter(
            TimerEventHandler timerEventHandler,
            object state,
            TimeSpan dueTime,
            TimeSpan period,
            ILogger logger)
        {
            this.timerEventHandler = timerEventHandler ?? throw new ArgumentNullException(nameof(timerEventHandler));
            this.logger = logger;
            // Created only after the handler and logger are assigned, so even an immediate first
            // tick finds them set.
            this.timer = new System.Threading.Timer(this.Callback, state, dueTime, period);
        }

        public bool Change(TimeSpan newDueTime, TimeSpan newPeriod)
        {
            return this.timer.Change(newDueTime, newPeriod);
        }

        public void Dispose()
        {
            this.timer.Dispose();
        }

        private void Callback(object state)
        {
            // Exceptions are logged here instead of escaping onto the thread-pool thread, where an
            // unhandled exception would end the process.
            try
            {
                this.timerEventHandler.Invoke(this, new TimerEventArgs(state));
            }
            catch (Exception e)
            {
                this.logger.Error(e, "Exception during timer callback");
            }
        }
    }
}
