/*
 * Picks the request builder that matches the API version set in config; V1 and V2 each get their
 * own builder, created from the same config.
 */
using System;

namespace Microsoft.Skype.CallingApps.ServiceClients.PptThumbnailService
{
    public class PptThumbnailServiceRequestProviderFactory : IPptThumbnailServiceRequestProviderFactory
    {
        public IPptThumbnailServiceRequestBuilder Create(IPPTThumbnailServiceConfig config)
        {
            switch(config.ApiVersion)
            {
                case PptThumbnailServiceApiVersion.V1:
                    return new PptThumbnailServiceRequestBuilderV1(config);
                case PptThumbnailServiceApiVersion.V2:
                    return new PptThumbnailServiceRequestBuilderV2(config);
                default:
                    // Any other version value fails here with ArgumentOutOfRangeException carrying
                    // that value, so a bad setting surfaces when the builder is created.
                    throw new ArgumentOutOfRangeException(nameof(config.ApiVersion), config.ApiVersion, "Unknown version of PPT Thumbnail Service API.");
            }
        }
    }
}
