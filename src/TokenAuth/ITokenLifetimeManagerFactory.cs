namespace Microsoft.Skype.CallingApps.ServiceClients.TokenAuth
{
    /// <summary>
    /// Factory that creates instances of <see cref="ITokenLifetimeManager{TTokenProviderConfiguration}"/>.
    /// </summary>
    /// <typeparam name="TTokenProviderConfiguration">Type of configuration contract.</typeparam>
    public interface ITokenLifetimeManagerFactory<TTokenProviderConfiguration>
        where TTokenProviderConfiguration : ITokenProviderConfiguration<TTokenProviderConfiguration>
    {
        /// <summary>
        /// Create a new <see cref="ITokenLifetimeManager{TTokenProviderConfiguration}"/>.
        /// </summary>
        /// <param name="tenant">For multi-tenant, the name of the tenant.</param>
        /// <returns>Token Lifetime Manager.</returns>
        ITokenLifetimeManager<TTokenProviderConfiguration> CreateTokenLifetimeManager(string tenant = null);
    }
}
