namespace Microsoft.Skype.CallingApps.ServiceClients.TokenAuth
{
    using System;

    /// <summary>
    /// Configuration for a token provider (such as a RMS Bearer Token Service)
    /// It is recommended to wrap the API specific token configuration generic interface
    /// with a more specific interface such as IMyApiTokenProviderConfiguration.
    /// </summary>
    public interface ITokenProviderConfiguration<TTokenProviderConfiguration>
        where TTokenProviderConfiguration : ITokenProviderConfiguration<TTokenProviderConfiguration>
    {
        /// <summary>
        /// The ID of the client.
        /// </summary>
        string ClientId { get; }

        /// <summary>
        /// The secret of the client.
        /// </summary>
        string ClientSecret { get; }

        /// <summary>
        /// The URL of the token service to be used.
        /// </summary>
        Uri ServiceUri { get; }

        /// <summary>
        /// The scope for a token request
        /// </summary>
        string Scope { get; }

        /// <summary>
        /// The resource for a token request
        /// </summary>
        string Resource { get; }
    }
}
