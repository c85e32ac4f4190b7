/*
 * Turns a download request into an HttpRequestMessage for one of two thumbnail service API shapes.
 * Both builders take the base address from config, replace its path with a fixed one and put the
 * URL-encoded file address and size limits in the query. V1 puts the correlation id in the query
 * and marks an all-slides or start-plus-count request with extra parameters. V2 sends the
 * correlation id and the configured headers as request headers, always asks for PNG output and
 * expresses a range as start and end pages.
 */
using System;
using System.Net.Http;
using System.Web;

namespace Microsoft.Skype.CallingApps.ServiceClients.PptThumbnailService
{
    public class PptThumbnailServiceRequestBuilderV1 : IPptThumbnailServiceRequestBuilder
    {
        private const string DownloadPath = "pptca/powerPointThumbnailnocert.svc/rest/GetThumbnail";
        /// <summary>
        /// Only the file URL is URL-encoded, since it is a whole URL nested in the query; the other
        /// placeholders are formatted as given, and the endpoint value is fixed.
        /// </summary>
        private const string DownloadQueryBase = "fileUrl={0}&correlationId={1}&maxSlideWidth={2}&maxSlideHeight={3}&fileExtension={4}&endpoint=SkypeCallRecorder";
        private const string DownloadAllSlidesParameter = "&allSlides={0}";
        private const string StartSlideIndexParameter = "&startSlideIndex={0}";
        private const string NumberOfSlidesParameter = "&numberOfSlides={0}";

        private readonly Uri serviceUri;

        public PptThumbnailServiceRequestBuilderV1(IPPTThumbnailServiceConfig config)
        {
            serviceUri = config.ServiceUri;
        }

        /// <summary>
        /// Example: width 800, height 600 and extension pptx produce
        /// "...&amp;maxSlideWidth=800&amp;maxSlideHeight=600&amp;fileExtension=pptx&amp;endpoint=...&amp;allSlides=true".
        /// </summary>
        public HttpRequestMessage BuildGetAllSlidesRequest(Uri fileGetUrl, int maxWidth, int maxHeight, string fileExtension, string correlationId)
        {
            var uriBuilder = new UriBuilder(serviceUri)
            {
                Path = DownloadPath,
                Query = string.Format(DownloadQueryBase,
                        HttpUtility.UrlEncode(fileGetUrl.AbsoluteUri), correlationId, maxWidth, maxHeight, fileExtension)
                    + string.Format(DownloadAllSlidesParameter, "true")
            };

            return new HttpRequestMessage(HttpMethod.Get, uriBuilder.Uri);
        }

        /// <summary>
        /// The range is sent as the start index and count unchanged: start 2 and count 5 append
        /// "&amp;startSlideIndex=2&amp;numberOfSlides=5".
        /// </summary>
        public HttpRequestMessage BuildGetSlidesRangeRequest(Uri fileGetUrl, int maxWidth, int maxHeight, string fileExtension, string correlationId, int startSlideIndex, int numberOfSlides)
        {
            var uriBuilder = new UriBuilder(serviceUri)
            {
                Path = DownloadPath,
                Query = string.Format(DownloadQueryBase, HttpUtility.UrlEncode(fileGetUrl.AbsoluteUri), correlationId, maxWidth, maxHeight, fileExtension)
                    + string.Format(StartSlideIndexParameter, startSlideIndex)
                    + string.Format(NumberOfSlidesParameter, numberOfSlides)
            };

            return new HttpRequestMessage(HttpMethod.Get, uriBuilder.Uri);
        }
    }

    public class PptThumbnailServiceRequestBuilderV2: IPptThumbnailServiceRequestBuilder
    {
        private const string DownloadPath = "document/export/thumbnail";
        /// <summary>
        /// The input placeholder receives the file extension, and FormatBaseUri fills output with
        /// "png".
        /// </summary>
        private const string DownloadQueryBase = "url={0}&input={1}&maxWidth={2}&maxHeight={3}&output={4}";
        private const string StartPage = "&startPage={0}";
        private const string EndPage = "&endPage={0}";
        private readonly Uri serviceUri;
        /// <summary>
        /// Read from config once and added to every request this builder creates.
        /// </summary>
        private readonly System.Collections.Generic.IDictionary<string,string> downloadHeaders;

        public PptThumbnailServiceRequestBuilderV2(IPPTThumbnailServiceConfig config)
        {
            this.serviceUri = config.ServiceUri;
            this.downloadHeaders = config.DownloadHeaders;
        }

        public HttpRequestMessage BuildGetAllSlidesRequest(Uri fileGetUrl, int maxWidth, int maxHeight, string fileExtension, string correlationId)
        {
            Uri uri = this.BuildUri(fileGetUrl, maxWidth, maxHeight, fileExtension);
            return this.BuildGetRequest(uri, correlationId);
        }

        public HttpRequestMessage BuildGetSlidesRangeRequest(Uri fileGetUrl, int maxWidth, int maxHeight, string fileExtension, string correlationId, int startSlideIndex, int numberOfSlides)
        {
            Uri uri = this.BuildUri(fileGetUrl, maxWidth, maxHeight, fileExtension, startSlideIndex, numberOfSlides);
            return this.BuildGetRequest(uri, correlationId);
        }

        private Uri BuildUri(Uri fileGetUrl, int maxWidth, int maxHeight, string fileExtension)
        {
            var uriBuilder = new UriBuilder(this.serviceUri)
            {
                Path = DownloadPath,
                Query = this.FormatBaseUri(fileGetUrl, maxWidth, maxHeight, fileExtension)
            };

            return uriBuilder.Uri;
        }

        /// <summary>
        /// The end page is computed as start plus count: start 2 and count 5 give
        /// "&amp;startPage=2&amp;endPage=7".
        /// </summary>
        private Uri BuildUri(Uri fileGetUrl, int maxWidth, int maxHeight, string fileExtension, int startSlideIndex, int numberOfSlides)
        {
            var uriBuilder = new UriBuilder(this.serviceUri)
            {
                Path = DownloadPath,
                Query = this.FormatBaseUri(fileGetUrl, maxWidth, maxHeight, fileExtension)
                    + string.Format(StartPage, startSlideIndex)
                    + string.Format(EndPage, startSlideIndex + numberOfSlides)
            };

            return uriBuilder.Uri;
        }

        /// <summary>
        /// Shared by both BuildUri overloads, so the all-slides and range queries begin
        /// identically.
        /// </summary>
        private string FormatBaseUri(Uri fileGetUrl, int maxWidth, int maxHeight, string fileExtension)
        {
            return string.Format(DownloadQueryBase,
                HttpUtility.UrlEncode(fileGetUrl.AbsoluteUri), fileExtension, maxWidth, maxHeight, "png");
        }

        /// <summary>
        /// The correlation header is added first, then each configured header in the dictionary's
        /// enumeration order, reusing the same dictionary for every request.
        /// </summary>
        private HttpRequestMessage BuildGetRequest(Uri uri, string correlationId)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.Add("X-ClientCorrelationId", correlationId);
            foreach (var header in this.downloadHeaders)
            {
                request.Headers.Add(header.Key, header.Value);
            }

            return request;
        }
    }
}
