/*
 * Creates timers for ITimerFactory callers. CreateTimer returns a ThreadingTimerAdapter, which
 * starts running as soon as it is built. Both CreateSequentialTimer overloads return a
 * SequentialTimerAdapter: one takes an async handler and a cancellation token, the other a
 * synchronous handler. Every argument, the logger included, is passed through unchanged.
 */
using System;
using System.Threading;
using Microsoft.Skype.CallingApps.Logging;

namespace Microsoft.Skype.CallingApps.ServiceClients.Timer
{
    public class TimerAdapterFactory : ITimerFactory
    {
        public ITimer CreateTimer(
            TimerEventHandler timerEventHandler,
            object state,
            TimeSpan dueTime,
            TimeSpan period,
            ILogger logger)
        {
            return new ThreadingTimerAdapter(timerEventHandler, state, dueTime, period, logger);
        }

        public ITimer CreateSequentialTimer(
            TimerEventHandlerAsync timerEventHandlerAsync,
            object state,
            TimeSpan dueTime,
            TimeSpan period,
            CancellationToken cancellationToken,
            ILogger logger)
        {
            return new SequentialTimerAdapter(timerEventHandlerAsync, state, dueTime, period, cancellationToken, logger);
        }

        public ITimer CreateSequentialTimer(
            TimerEventHandler timerEventHandler,
            object state,
            TimeSpan dueTime,
            TimeSpan period,
            ILogger logger)
        {
            return new SequentialTimerAdapter(timerEventHandler, state, dueTime, period, logger);
        }
    }
}
