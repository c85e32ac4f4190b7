using System;
using System.Net.Http;

namespace Microsoft.Skype.CallingApps.ServiceClients.PptThumbnailService
{
    /// <summary>
    /// Builds requests for the configured API version.
    /// </summary>
    public interface IPptThumbnailServiceRequestBuilder
    {
        /// <summary>
        /// Request message to get all slides from the presentation
        /// </summary>
        /// <param name="fileGetUrl">url for the ppt from IC3</param>
        /// <param name="maxWidth">thumbnail maximum width</param>
        /// <param name="maxHeight">thumbnail maximum height</param>
        /// <param name="fileExtension">original file extension [pptx, ppt]</param>
        /// <param name="correlationId">tracing id to track request</param>
        /// <returns>constructed HTTP request message</returns>
        HttpRequestMessage BuildGetAllSlidesRequest(Uri fileGetUrl, int maxWidth, int maxHeight, string fileExtension, string correlationId);

        /// <summary>
        /// Request message to get range of slides from the presentation
        /// </summary>
        /// <param name="fileGetUrl">url for the ppt from IC3</param>
        /// <param name="maxWidth">thumbnail maximum width</param>
        /// <param name="maxHeight">thumbnail maximum height</param>
        /// <param name="fileExtension">original file extension [pptx, ppt]</param>
        /// <param name="correlationId">tracing id to track request</param>
        /// <param name="startSlideIndex">requested fragment start index</param>
        /// <param name="numberOfSlides">requested fragment length</param>
        /// <returns>constructed HTTP request message</returns>
        HttpRequestMessage BuildGetSlidesRangeRequest(Uri fileGetUrl, int maxWidth, int maxHeight, string fileExtension, string correlationId, int startSlideIndex, int numberOfSlides);
    }
}
