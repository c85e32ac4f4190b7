namespace Microsoft.Skype.CallingApps.ServiceClients.SchedulerService
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Configurable Options to configure the Scheduler Service
    /// </summary>
    public interface ISchedulerServiceConfiguration
    {
        /// <summary>
        /// Gets the service URI.
        /// </summary>
        Uri ServiceUri { get; }
    }
}
