namespace Microsoft.Skype.CallingApps.ServiceClients.Timer
{
    using System;

    /// <summary>
    /// Provides the ability to schedule repeating work. 
    /// </summary>
    public interface ITimer : IDisposable
    {
        /// <summary>
        /// Changes the settings of the timer after its initial creation.
        /// </summary>
        /// <param name="newDueTime">New time after which to start the timer's work.</param>
        /// <param name="newPeriod">New amount of time between invocations of the timer's work.</param>
        /// <returns>True if successful, otherwise false.</returns>
        bool Change(TimeSpan newDueTime, TimeSpan newPeriod);
    }
}
