/*
 * Downloads slide thumbnails from a PowerPoint thumbnail service over HTTP and turns the response
 * into a PPTPresentationFragment. A public download method checks its arguments, asks the injected
 * request builder for an HttpRequestMessage, sends it through the operation measurer and reads the
 * body as a stream. A zip body is read through its presInfo XML entry, which lists slide image
 * entry paths in order, and those entries are loaded into byte arrays. A range download also
 * accepts a body that is a single image and wraps it as a one-slide fragment. Send and read errors
 * are rethrown as timeout or download-failed exceptions carrying the correlation id.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Skype.CallingApps.Logging;
using Microsoft.Skype.CallingApps.Logging.Obfuscation;
using Microsoft.Skype.CallingApps.ServiceClients.HttpClient;
using Microsoft.Skype.CallingApps.ServiceClients.Validation;

namespace Microsoft.Skype.CallingApps.ServiceClients.PptThumbnailService
{
    public class PPTThumbnailServiceClient<TConfig> : IPPTThumbnailServiceClient
        where TConfig : IPPTThumbnailServiceConfig
    {
        private readonly System.Net.Http.HttpClient httpClient;

        private readonly ILogger logger;

        private readonly IOutgoingHttpOperationMeasurer outgoingHttpOperationMeasurer;

        private readonly TConfig config;

        /// <summary>
        /// Built once from config with case-insensitive comparison, so "PPTX" and "pptx" match the
        /// same entry.
        /// </summary>
        private readonly ISet<string> supportedExtensions;

        private readonly IPptThumbnailServiceRequestBuilder serviceRequestBuilder;

        /// <summary>
        /// File name, without folder, of the zip entry whose XML lists the slide images; the two
        /// constants below name the list element and the per-slide attribute that holds an entry
        /// path.
        /// </summary>
        private const string InfoFileName = "presInfo";
        private const string SlideListElement = "sldLst";
        private const string SlideImageAttribute = "sldImg";

        public PPTThumbnailServiceClient(
            IHttpClientFactory<PPTThumbnailServiceClient<TConfig>> httpClientFactory,
            IOutgoingHttpOperationMeasurer outgoingHttpOperationMeasurer,
            TConfig config,
            ILogger logger,
            IPptThumbnailServiceRequestBuilder serviceRequestBuilder)
        {
            httpClient = httpClientFactory.GetClient();
            this.outgoingHttpOperationMeasurer = outgoingHttpOperationMeasurer;
            this.config = config;
            this.logger = logger;
            supportedExtensions = new HashSet<string>(config.SupportedExtensions, StringComparer.OrdinalIgnoreCase);
            this.serviceRequestBuilder = serviceRequestBuilder;
        }

        /// <summary>Downloads powerpoint thumbnails</summary>
        /// <param name="fileGetUrl">A download url for powerpoint file</param>
        /// <param name="maxWidth">Slide width limit</param>
        /// <param name="maxHeight">Slide height limit</param>
        /// <param name="fileExtension">Extension of the slides</param>
        /// <param name="cancellationToken">Optional cancellation token</param>
        /// <returns>Collection of returned ppt slides</returns>
        public async Task<PPTPresentationFragment> DownloadAll(Uri fileGetUrl, string correlationId, int maxWidth, int maxHeight, string fileExtension, CancellationToken cancellationToken)
        {
            // Runs before any request is built, against the case-insensitive set taken from
            // config.
            ConfigurationValidation.Validate(!supportedExtensions.Contains(fileExtension), "Unsupported file extension: " + fileExtension);

            logger.Info("Downloading all the slides");

            var request = serviceRequestBuilder.BuildGetAllSlidesRequest(
                fileGetUrl,
                maxWidth,
                maxHeight,
                fileExtension,
                correlationId);

            using (Stream stream = await GetDownloadStream(request, correlationId, cancellationToken))
            {
                // This path accepts only a zip body; unlike the range path it neither buffers the
                // stream nor falls back to reading it as an image.
                if (TryOpenZipArchive(stream, out ZipArchive archive))
                {
                    // Extract keeps its default start index of 0 here, so every listed slide
                    // present in the archive is returned.
                    return await Extract(archive);
                }
                else
                {
                    throw new PPTThumbnailServiceResponseProcessingException("Received stream is not a proper zip archive");
                }
            }
        }

        /// <summary>
        /// Downloads selected range of slides.
        /// </summary>
        /// <param name="fileGetUrl">A download url for powerpoint file</param>
        /// <param name="correlationId">A correlation identifier for PPT Thumbnail Service</param>
        /// <param name="maxWidth">Slide width limit</param>
        /// <param name="maxHeight">Slide height limit</param>
        /// <param name="startSlideIndex">Begining of desired range</param>
        /// <param name="numberOfSlides">Range length</param>
        /// <param name="fileExtension">Extension of the slides</param>
        /// <param name="cancellationToken">Optional cancellation token</param>
        /// <returns>Collection of returned ppt slides</returns>
        public async Task<PPTPresentationFragment> DownloadRange(Uri fileGetUrl, string correlationId, int maxWidth, int maxHeight, int startSlideIndex, int numberOfSlides, string fileExtension, CancellationToken cancellationToken)
        {
            ConfigurationValidation.Validate(!supportedExtensions.Contains(fileExtension), "Unsupported file extension: " + fileExtension);
            // The messages give the accepted ranges: start index 0 or more, slide count 1 or more.
            ConfigurationValidation.Validate(startSlideIndex < 0, "startSlideIndex should be 0 or bigger");
            ConfigurationValidation.Validate(numberOfSlides < 1, "numberOfSlides should be 1 or bigger");

            logger.Info($"Downloading {numberOfSlides} slides starting from slide number: {startSlideIndex}");

            var request = serviceRequestBuilder.BuildGetSlidesRangeRequest(
                fileGetUrl,
                maxWidth,
                maxHeight,
                fileExtension,
                correlationId,
                startSlideIndex,
                numberOfSlides);

            using (Stream stream = await GetDownloadStream(request, correlationId, cancellationToken))
            {
                // The start index is passed on so the fragment records where its slides sit in the
                // presentation.
                return await OpenPptPresentationFragment(stream, startSlideIndex);
            }
        }

        private async Task<PPTPresentationFragment> OpenPptPresentationFragment(Stream stream, int startSlideIndex)
        {
            // Buffered into memory because the body may be read twice: first as a zip attempt,
            // then rewound and tried as an image.
            using (var ms = new MemoryStream())
            {
                await stream.CopyToAsync(ms);

                if (TryOpenZipArchive(ms, out ZipArchive archive))
                {
                    return await Extract(archive, startSlideIndex);
                }

                // Rewind after the failed zip attempt, which may have moved the position, so image
                // decoding starts at the first byte.
                ms.Position = 0;
                if (TryProcessingAsImage(ms, startSlideIndex, out PPTPresentationFragment presentationFragment))
                {
                    return presentationFragment;
                }

                throw new PPTThumbnailServiceResponseProcessingException("Received stream is neither a proper zip file, nor an image file");
            }
        }

        public static IEnumerable<PiiFilter<Uri>> GetPiiUriFilters(IObfuscator obfuscator)
        {
            yield return new PiiFilter<Uri>
            {
                MatchableSubstring = string.Empty,
                MatchEvaluator = uri =>
                {
                    return PPTThumbnailUriObfuscator.ObfuscateRequestUri(uri.AbsoluteUri, obfuscator);
                }
            };
        }

        private bool TryProcessingAsImage(MemoryStream stream, int startSlideIndex, out PPTPresentationFragment fragment)
        {
            if (IsImageStream(stream))
            {
                // ToArray copies the whole buffer regardless of Position, so the bytes are intact
                // even though the decode check moved the stream; the total count is null because a
                // lone image carries no slide count.
                fragment = new PPTPresentationFragment(null, startSlideIndex, new[] { stream.ToArray() });
                return true;
            }

            fragment = null;
            return false;
        }

        private async Task<Stream> GetDownloadStream(
            HttpRequestMessage request,
            string correlationId,
            CancellationToken cancellationToken)
        {
            // Sending and reading are split so each kind of failure is wrapped with its own
            // message.
            HttpResponseMessage response = await SendRequestAsync(request, correlationId, cancellationToken);

            return await ReadAsStreamAsync(response, correlationId);
        }

        private async Task<HttpResponseMessage> SendRequestAsync(
            HttpRequestMessage request,
            string correlationId,
            CancellationToken cancellationToken)
        {
            try
            {
                // The measurer times the send under the name "Download"; the status check runs
                // inside the try, so a failing status is also wrapped below.
                HttpResponseMessage response = await outgoingHttpOperationMeasurer.MeasureAsync(
                    async () => await httpClient.SendAsync(request, cancellationToken),
                    "Download");
                
                await response.EnsureSuccessStatusCodeExtended();

                return response;
            }
            catch (OperationCanceledException ex)
            {
                // A cancellation the caller asked for propagates unchanged; any other
                // cancellation, such as HttpClient's own timeout surfacing as
                // TaskCanceledException, is reported as HttpTimeoutException.
                if (cancellationToken.IsCancellationRequested)
                {
                    throw;
                }

                throw new HttpTimeoutException("Download timed out while retrieving ppt slides. CorrelationId: " + correlationId, ex);
            }
            catch (Exception e)
            {
                // Every other failure, including a failed status check, becomes a download-failed
                // exception with the original as inner exception; the HttpTimeoutException thrown
                // by the catch above is not caught again here.
                throw new PPTThumbnailServiceDownloadFailedException("Error occurred while retrieving ppt slides. CorrelationId: " + correlationId, e);
            }
        }

        private async Task<Stream> ReadAsStreamAsync(HttpResponseMessage response, string correlationId)
        {
            try
            {
                // Failures while opening the body are wrapped separately from send failures, with
                // the same correlation id in the message.
                return await response.Content.ReadAsStreamAsync();
            }
            catch (Exception e)
            {
                throw new PPTThumbnailServiceDownloadFailedException("Error occurred while reading the stream. CorrelationId: " + correlationId, e);
            }
        }

        /// <summary>
        /// Decodes with System.Drawing only as a test and disposes the image at once;
        /// ArgumentException, which Image.FromStream raises for data it cannot decode, means not an
        /// image, while any other exception propagates.
        /// </summary>
        private static bool IsImageStream(Stream stream)
        {
            try
            {
                using (Image.FromStream(stream))
                {
                }
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// InvalidDataException from the ZipArchive constructor means the stream is not a zip, and
        /// the out archive is null; other exceptions propagate.
        /// </summary>
        internal bool TryOpenZipArchive(Stream zipStream, out ZipArchive archive)
        {
            try
            {
                archive = new ZipArchive(zipStream, ZipArchiveMode.Read);
                return true;
            }
            catch (InvalidDataException)
            {
                archive = null;
                return false;
            }
        }

        /// <summary>
        /// Reads the presInfo list for slide entry paths in presentation order, skips the first
        /// startingSlideIndex names and loads the remaining entries found in the archive, while the
        /// total is the full list length. Example: 10 names and start 3 give at most 7 slides,
        /// StartingSlideIndex 3 and total 10; a listed name with no matching entry is dropped, so
        /// Slides can be shorter.
        /// </summary>
        internal async Task<PPTPresentationFragment> Extract(ZipArchive archive, int startingSlideIndex = 0)
        {
            try
            {
                // Matches on entry Name, the file name without its folder, so presInfo may sit in
                // any folder; if there is none, First throws and the catch below logs it.
                using (Stream infoFileStream = archive.Entries.First(e => e.Name == InfoFileName).Open())
                {
                    IReadOnlyCollection<string> allSlidesFileNames = GetSlideFileNames(infoFileStream);
                    // GetEntry looks names up as full entry paths, exactly as written in the list,
                    // and the null results for missing entries are filtered out before reading.
                    IReadOnlyCollection<byte[]> fragment = await Extract(
                            allSlidesFileNames
                            .Skip(startingSlideIndex)
                            .Select(archive.GetEntry)
                            .Where(entry => entry != null));

                    return new PPTPresentationFragment(allSlidesFileNames.Count, startingSlideIndex, fragment);
                }
            }
            catch (Exception e)
            {
                // Logs and then rethrows the same exception, so callers still see the original
                // type and stack trace.
                logger.Error(e, "Error extracting slides");
                throw;
            }
        }

        /// <summary>
        /// Loads the XML and, under every child of the root whose local name is sldLst (namespace
        /// ignored), takes each child element's sldImg attribute value in document order; elements
        /// without that attribute yield null.
        /// </summary>
        internal IReadOnlyCollection<string> GetSlideFileNames(Stream infoStream)
        {
            return XElement.Load(infoStream)
                .Elements()
                .Where(e => e.Name.LocalName == SlideListElement)
                .Elements()
                .Select(e => e.Attribute(SlideImageAttribute)?.Value)
                .ToArray();
        }

        /// <summary>
        /// Reads each entry fully into its own byte array in the order the sequence yields them,
        /// enumerating the sequence once.
        /// </summary>
        internal static async Task<IReadOnlyCollection<byte[]>> Extract(IEnumerable<ZipArchiveEntry> entries)
        {
            var result = new List<byte[]>();

            foreach (ZipArchiveEntry entry in entries)
            {
                using (Stream stream = entry.Open())
                using (var ms = new MemoryStream())
                {
                    await stream.CopyToAsync(ms);
                    result.Add(ms.ToArray());
                }
            }

            return result;
        }
    }
}
