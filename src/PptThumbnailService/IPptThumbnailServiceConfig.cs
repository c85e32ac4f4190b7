using System;
using System.Collections.Generic;

namespace Microsoft.Skype.CallingApps.ServiceClients.PptThumbnailService
{
    /// <summary>
    /// The API version decides which request builder is used.
    /// </summary>
    public interface IPPTThumbnailServiceConfig
    {
        /// <summary>
        /// Api version which specifies the api to call
        /// </summary>
        PptThumbnailServiceApiVersion ApiVersion { get; }

        Uri ServiceUri { get; }

        /// <summary>
        /// List of supported file extensions
        /// </summary>
        ISet<string> SupportedExtensions { get; }

        /// <summary>
        /// Extra headers sent when the service downloads the file.
        /// </summary>
        IDictionary<string, string> DownloadHeaders { get; }
    }

    /// <summary>
    /// Selects the thumbnail API generation.
    /// </summary>
    public enum PptThumbnailServiceApiVersion
    {
        V1,
        V2
    }
}
