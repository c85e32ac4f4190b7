namespace Microsoft.Skype.CallingApps.ServiceClients.TokenAuth
{
    /// <summary>
    /// Factory of <see cref="ITokenProvider{T}"/>
    /// </summary>
    public interface ITokenProviderFactory<TTokenProviderConfiguration>
        where TTokenProviderConfiguration : ITokenProviderConfiguration<TTokenProviderConfiguration>
    {
        /// <summary>
        /// Creates an <see cref="ITokenProvider{T}"/> instance.
        /// </summary>
        /// <param name="tenant">For multi-tenant scenarios, the tenant to be contacted.</param>
        /// <returns>Token provider with an optional tenant.</returns>
        ITokenProvider<TTokenProviderConfiguration> CreateTokenProvider(string tenant = null);
    }
}
