/*
 * Creates the thumbnail request builder that matches a given service configuration.
 */
namespace Microsoft.Skype.CallingApps.ServiceClients.PptThumbnailService
{
    public interface IPptThumbnailServiceRequestProviderFactory
    {
        IPptThumbnailServiceRequestBuilder Create(IPPTThumbnailServiceConfig config);
    }
}
