namespace Microsoft.Skype.CallingApps.ServiceClients.Timer
{
    using System;
    using System.Threading;
    using Microsoft.Skype.CallingApps.Logging;

    /// <summary>
    /// Creates <see cref="ITimer"/> objects.
    /// </summary>
    public interface ITimerFactory
    {
        /// <summary>
        /// Creates a new <see cref="ITimer"/> object to execute a given method at a future time and delay consistently each period regardless of previous execution time.
        /// </summary>
        /// <param name="timerEventHandler">The event handler to be called at the next scheduled execution time of the timer.</param>
        /// <param name="state">A state object that is handed to each invocation of the given <see cref="TimerEventHandler"/>.</param>
        /// <param name="dueTime">The amount of time to delay after creation before the timer runs the first time.</param>
        /// <param name="period">The amount of time to delay between each succeeding invocation of the given <see cref="TimerEventHandler"/>.</param>
        /// <param name="logger">The logger to be used for logging result.</param>
        /// <returns>An <see cref="ITimer"/> object that operates per the given specifications.</returns>
        ITimer CreateTimer(TimerEventHandler timerEventHandler, object state, TimeSpan dueTime, TimeSpan period, ILogger logger);

        /// <summary>
        /// Creates a new <see cref="ITimer"/> object to execute a given asynchronous method repeatedly with a given period in between each execution, 
        /// not starting the next execution until the current one is finished.
        /// </summary>
        /// <param name="timerEventHandlerAsync">Asynchronous method. Will be called after the period, then wait for the period after the returned task has completed, then repeat the process until disposed.</param>
        /// <param name="state">Passed as an argument to the given method each time it is called.</param>
        /// <param name="dueTime">Time to wait before the first execution of the given method.  May be TimeSpan.Zero to start the first execution right away.</param>
        /// <param name="period">Time to wait each time after the given asynchronous method completes before starting the next execution.</param>
        /// <param name="logger">The logger to be used for logging result.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A timer that has been scheduled to run the method in the background after each period until stopped.</returns>
        ITimer CreateSequentialTimer(TimerEventHandlerAsync timerEventHandlerAsync, object state, TimeSpan dueTime, TimeSpan period, CancellationToken cancellationToken, ILogger logger);

        /// <summary>
        /// Creates a new <see cref="ITimer"/> object to execute a given method repeatedly with a given period in between each execution, 
        /// not starting the next execution until the current one is finished.
        /// </summary>
        /// <param name="timerEventHandler">The method to be called on the scheduled times.</param>
        /// <param name="state">A state object that is handed to each invocation of the given method.</param>
        /// <param name="dueTime">Time to wait before the first execution of the given method.  May be TimeSpan.Zero to start the first execution right away.</param>
        /// <param name="period">Time to wait each time after the given method completes before starting the next execution.</param>
        /// <param name="logger">The logger to be used for logging result.</param>
        /// <returns>A timer that has been scheduled to run the method in the background after each period until stopped.</returns>
        ITimer CreateSequentialTimer(TimerEventHandler timerEventHandler, object state, TimeSpan dueTime, TimeSpan period, ILogger logger);
    }
}
