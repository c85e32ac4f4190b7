namespace Microsoft.Skype.CallingApps.ServiceClients.Timer
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Utility to wait a given TimeSpan while respecting cancellation controlled by a cancellation token.
    /// </summary>
    public interface ISleeper
    {
        /// <summary>
        /// Delays the specified duration.
        /// </summary>
        /// <param name="duration">The duration of the delay.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A task.</returns>
        Task Delay(TimeSpan duration, CancellationToken cancellationToken);
    }
}
