using System;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Skype.CallingApps.ServiceClients.PptThumbnailService
{
    /// <summary>
    /// Fetches slide thumbnails for a presentation file.
    /// </summary>
    public interface IPPTThumbnailServiceClient
    {
        /// <summary>
        /// Calls slides/all endpoint to download all thumbnails.
        /// </summary>
        /// <param name="fileGetUrl">IC3 file get url</param>
        /// <param name="correlationId">tracing id to track single request</param>
        /// <param name="maxWidth">maximum thumbnail width</param>
        /// <param name="maxHeight">maximum thumbnail height</param>
        /// <param name="fileExtension">original file extension [pptx, ppt]</param>
        /// <param name="cancellationToken">for controlling the async call</param>
        /// <returns>retrieved thumbnails fragment</returns>
        Task<PPTPresentationFragment> DownloadAll(Uri fileGetUrl, string correlationId, int maxWidth, int maxHeight, string fileExtension, CancellationToken cancellationToken);

        /// <summary>
        /// Calls slides/range endpoint to download all thumbnails.
        /// </summary>
        /// <param name="fileGetUrl">IC3 file get url</param>
        /// <param name="correlationId">tracing id to track single request</param>
        /// <param name="maxWidth">maximum thumbnail width</param>
        /// <param name="maxHeight">maximum thumbnail height</param>
        /// <param name="startSlideIndex">requested fragment start index</param>
        /// <param name="numberOfSlides">requested fragment length</param>
        /// <param name="fileExtension">original file extension [pptx, ppt]</param>
        /// <param name="cancellationToken">for controlling the async call</param>
        /// <returns>retrieved thumbnails fragment</returns>
        Task<PPTPresentationFragment> DownloadRange(Uri fileGetUrl, string correlationId, int maxWidth, int maxHeight, int startSlideIndex, int numberOfSlides, string fileExtension, CancellationToken cancellationToken);
    }
}
