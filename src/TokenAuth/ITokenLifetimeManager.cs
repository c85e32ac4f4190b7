namespace Microsoft.Skype.CallingApps.ServiceClients.TokenAuth
{
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.Skype.CallingApps.ServiceClients.Healthcheck;

    /// <summary>
    /// Token manager that acquires a fresh token asynchronously at an interval.
    /// </summary>
    public interface ITokenLifetimeManager<TTokenProviderConfiguration> 
        : IHealthCheckable
        where TTokenProviderConfiguration : ITokenProviderConfiguration<TTokenProviderConfiguration>
    {
        /// <summary>
        /// Gets the token asynchronously.
        /// </summary>
        /// <returns>A Task.</returns>
        Task<Token> Get(CancellationToken cancellationToken = default(CancellationToken));
    }
}
