using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Skype.CallingApps.ServiceClients.Healthcheck
{
    /// <summary>
    /// This interface defines the contract for a healthcheck manager. The healthcheck manager is used to manage and control the healthcheck against a service.
    /// </summary>
    public interface IHealthCheckManager
    {
        /// <summary>
        /// Gets the value whether the last recorded healthcheck is expired.
        /// </summary>
        bool IsExpired { get; }

        /// <summary>
        /// Ensures that the the service is healthy. If unhealthy, throws exception
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task EnsureHealthy(CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Marks the last recorded healthcheck as the latest verified successful healthcheck.
        /// </summary>
        /// <returns></returns>
        Task MarkSuccessful();
    }
}
