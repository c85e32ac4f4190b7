using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Skype.CallingApps.ServiceClients.Healthcheck
{
    /// <summary>
    /// This interface defines the contract for implementing a healthcheck method for a service client.
    /// </summary>
    public interface IHealthCheckable
    {
        /// <summary>
        /// Verify the service client health status. If unhealthy, throw exception.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task EnsureHealthy(CancellationToken cancellationToken = default(CancellationToken));
    }
}
