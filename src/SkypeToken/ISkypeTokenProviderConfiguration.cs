namespace Microsoft.Skype.CallingApps.ServiceClients.SkypeToken
{
    using Microsoft.Skype.CallingApps.ServiceClients.TokenAuth;

    /// <summary>
    /// SkypeTokenProviderConfiguration to configure the Skype tokenprovider
    /// </summary>
    public interface ISkypeTokenProviderConfiguration : ITokenProviderConfiguration<ISkypeTokenProviderConfiguration>
    {
        /// <summary>
        /// Gets the content type.
        /// </summary>
        string ContentType { get; }

        /// <summary>
        /// Gets the body string content template.
        /// </summary>
        string BodyStringContentTemplate { get; }
    }
}
