using System;

namespace Microsoft.Skype.CallingApps.ServiceClients.Healthcheck
{
    /// <summary>
    /// Timing and retry limits for a health-check manager.
    /// </summary>
    public interface IHealthCheckManagerConfiguration
    {
        /// <summary>
        /// The duration (since last health) before the healthcheck is expired and becomes invalid.
        /// </summary>
        TimeSpan TimeoutOnHealthy { get; }

        /// <summary>
        /// The duration (since unhealthy) before retrying a healthcheck.
        /// </summary>
        TimeSpan TimeoutOnUnhealthy { get; }

        /// <summary>
        /// The maximum number of attempts on recovering from an unhealthy state.
        /// </summary>
        int MaxAttempts { get; }

        /// <summary>
        /// If true, writes the latest resolved error message.
        /// </summary>
        bool WriteErrorMessages { get; }
    }
}
