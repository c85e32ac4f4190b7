/*
 * Tests the thumbnail client for both API versions; the version is chosen in the config and passed
 * through PptThumbnailServiceRequestProviderFactory to build requests. Zip builds archive answers
 * with one image entry per held slide, each holding the text "slide n", plus a presInfo list
 * naming the slides in order. This lets the client's ordering and slide counts be checked against
 * plain text. Further tests cover a bare image answer, refused arguments, failed downloads, and
 * the parser that reads the error headers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Skype.CallingApps.ServiceClients;
using Microsoft.Skype.CallingApps.ServiceClients.PptThumbnailService;
using Xunit;

namespace ServiceClients.Tests
{
    public class ThumbnailTests
    {
        private class ThumbnailConfig : IPPTThumbnailServiceConfig
        {
            /// <summary>
            /// Settable so each test picks the request format; the other members are fixed.
            /// </summary>
            public PptThumbnailServiceApiVersion ApiVersion { get; set; }
            public Uri ServiceUri => new Uri("https://thumbs.test/");
            /// <summary>
            /// Only pptx is listed, so any other extension is refused before a request is made.
            /// </summary>
            public ISet<string> SupportedExtensions => new HashSet<string> { "pptx" };
            /// <summary>
            /// Sent as extra request headers; the V2 test checks for it.
            /// </summary>
            public IDictionary<string, string> DownloadHeaders => new Dictionary<string, string> { ["X-Download-Key"] = "k1" };
        }

        private static readonly Uri File = new Uri("https://files.test/decks/q4.pptx?tempauth=abc");

        private readonly ScriptedHandler handler = new ScriptedHandler();

        private PPTThumbnailServiceClient<ThumbnailConfig> Client(PptThumbnailServiceApiVersion version)
        {
            var config = new ThumbnailConfig { ApiVersion = version };
            return new PPTThumbnailServiceClient<ThumbnailConfig>(
                this.handler.Factory<PPTThumbnailServiceClient<ThumbnailConfig>>(), Stand.Measurer, config, Stand.Logger,
                new PptThumbnailServiceRequestProviderFactory().Create(config));
        }

        /// <summary>
        /// listedSlides sets how many slides presInfo names, s1.png up to sN.png, while heldSlides
        /// sets which images are really in the archive. Zip(4, 2, 3) lists four slides but holds
        /// only s2 and s3, as a range answer would.
        /// </summary>
        private static byte[] Zip(int listedSlides, params int[] heldSlides)
        {
            using (var memory = new MemoryStream())
            {
                using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
                {
                    // Entries are written in reverse to show that the order comes from presInfo.
                    foreach (int slide in heldSlides.Reverse())
                    {
                        using (var entry = zip.CreateEntry($"s{slide}.png").Open())
                        {
                            entry.Write(Encoding.UTF8.GetBytes($"slide {slide}"));
                        }
                    }

                    var info = new XElement("presInfo", new XElement("sldLst",
                        Enumerable.Range(1, listedSlides).Select(n => new XElement("sld", new XAttribute("sldImg", $"s{n}.png")))));
                    using (var entry = zip.CreateEntry("presInfo").Open())
                    {
                        info.Save(entry);
                    }
                }

                // Read only after the archive is disposed, because ZipArchive writes its central
                // directory when it closes.
                return memory.ToArray();
            }
        }

        /// <summary>
        /// No content type is set, so the client cannot rely on one to tell an archive from an
        /// image.
        /// </summary>
        private static HttpResponseMessage Bytes(byte[] body) => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) };

        private static string[] Texts(PPTPresentationFragment fragment) => fragment.Slides.Select(Encoding.UTF8.GetString).ToArray();

        [Fact]
        public async Task V1DownloadsAllSlidesInPresInfoOrder()
        {
            this.handler.Then(_ => Bytes(Zip(3, 1, 2, 3)));

            // V1 puts every argument, the correlation id included, into the query of one fixed
            // path, with allSlides=true.
            var fragment = await Client(PptThumbnailServiceApiVersion.V1).DownloadAll(File, "corr-1", 64, 48, "pptx", default);

            Assert.Equal(new[] { "slide 1", "slide 2", "slide 3" }, Texts(fragment));
            // All three listed slides came back, so the count is 3 and the fragment starts at
            // slide index 0.
            Assert.Equal((3, 0), (fragment.TotalSlideCountInPresentation, fragment.StartingSlideIndex));
            Assert.Equal(
                "/pptca/powerPointThumbnailnocert.svc/rest/GetThumbnail?fileUrl=https%3a%2f%2ffiles.test%2fdecks%2fq4.pptx%3ftempauth%3dabc&correlationId=corr-1&maxSlideWidth=64&maxSlideHeight=48&fileExtension=pptx&endpoint=SkypeCallRecorder&allSlides=true",
                this.handler.Sent.Single().Uri.PathAndQuery);
        }

        [Fact]
        public async Task V2DownloadsARangeFromAZipListingEverySlide()
        {
            this.handler.Then(_ => Bytes(Zip(4, 2, 3)));

            // Start 1 and count 2 ask for the second and third slides. The upper-case PPTX is
            // still accepted against the lower-case supported extension.
            var fragment = await Client(PptThumbnailServiceApiVersion.V2).DownloadRange(File, "corr-2", 64, 48, 1, 2, "PPTX", default);

            Assert.Equal(new[] { "slide 2", "slide 3" }, Texts(fragment));
            // The total comes from presInfo's four entries, even though only two images are in the
            // archive.
            Assert.Equal((4, 1), (fragment.TotalSlideCountInPresentation, fragment.StartingSlideIndex));
            var request = this.handler.Sent.Single();
            // V2 sends endPage=3, which is 1 + 2 and one past the last requested index. It keeps
            // the extension as given in input and moves the correlation id out of the query into a
            // header.
            Assert.Equal(
                "/document/export/thumbnail?url=https%3a%2f%2ffiles.test%2fdecks%2fq4.pptx%3ftempauth%3dabc&input=PPTX&maxWidth=64&maxHeight=48&output=png&startPage=1&endPage=3",
                request.Uri.PathAndQuery);
            Assert.Equal("corr-2", request.Header("X-ClientCorrelationId"));
            Assert.Equal("k1", request.Header("X-Download-Key"));
        }

        [Fact]
        public async Task ARangeAnsweredWithALoneImageHasNoSlideCountAndAnythingElseIsRefused()
        {
            byte[] png;
            // A real 4 by 3 PNG encoded by System.Drawing, so the answer is a valid image rather
            // than text.
            using (var bitmap = new Bitmap(4, 3))
            using (var memory = new MemoryStream())
            {
                bitmap.Save(memory, ImageFormat.Png);
                png = memory.ToArray();
            }

            // Three answers: a lone image for a range, text for a second range, and the same image
            // for a request for all slides.
            this.handler.Then(_ => Bytes(png)).Then(_ => Bytes(Encoding.UTF8.GetBytes("not an image"))).Then(_ => Bytes(png));
            var client = Client(PptThumbnailServiceApiVersion.V1);

            var fragment = await client.DownloadRange(File, "c", 4, 3, 2, 1, "pptx", default);
            // A lone image carries no presInfo, so the total stays null and the start is the
            // requested index 2.
            Assert.Null(fragment.TotalSlideCountInPresentation);
            Assert.Equal(2, fragment.StartingSlideIndex);
            Assert.Equal(png, fragment.Slides.Single());
            await Assert.ThrowsAsync<PPTThumbnailServiceResponseProcessingException>(() => client.DownloadRange(File, "c", 4, 3, 2, 1, "pptx", default));
            // Asking for all slides and getting back a single image is refused as well.
            await Assert.ThrowsAsync<PPTThumbnailServiceResponseProcessingException>(() => client.DownloadAll(File, "c", 4, 3, "pptx", default));
        }

        [Fact]
        public async Task AFailedStatusOrAnUnsupportedExtensionFails()
        {
            // A 502 whose body and error category header the client has to pass along.
            this.handler.Then(HttpStatusCode.BadGateway, "download failed", headers: ("X-ErrorCategory", "Transient"));
            var client = Client(PptThumbnailServiceApiVersion.V2);

            var failure = await Assert.ThrowsAsync<PPTThumbnailServiceDownloadFailedException>(() => client.DownloadAll(File, "corr-3", 64, 48, "pptx", default));
            // The wrapping exception names the correlation id, and the HTTP failure with the
            // response body stays as its inner exception.
            Assert.Contains("corr-3", failure.Message);
            Assert.Equal("download failed", Assert.IsType<HttpException>(failure.InnerException).Content);
            // key is not a supported extension and a count of 0 is refused. Both throw before
            // sending, so the one request in Sent is the failed download.
            await Assert.ThrowsAsync<ArgumentException>(() => client.DownloadAll(File, "c", 64, 48, "key", default));
            await Assert.ThrowsAsync<ArgumentException>(() => client.DownloadRange(File, "c", 64, 48, 0, 0, "pptx", default));
            Assert.Single(this.handler.Sent);
        }

        [Fact]
        public void TheResponseParserReadsTheErrorHeaders()
        {
            // Uses Headers.Add, unlike ScriptedHandler, so each header has to pass validation.
            HttpResponseMessage Response(params (string name, string value)[] headers)
            {
                var response = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
                foreach (var (name, value) in headers)
                {
                    response.Headers.Add(name, value);
                }

                return response;
            }

            var parser = new PptThumbnailServiceResponseParser();
            var transient = Response(("X-ErrorCategory", "transient"), ("X-IsRetriable", "true"), ("X-ErrorCode", "DownloadFailed"));
            var permanent = Response(("X-ErrorCategory", "Permanent"), ("X-IsRetriable", "True"));
            var timeout = Response(("X-ErrorCode", "Service_Timeout"));
            var success = Response(("X-ErrorCategory", "Success"));

            // The transient answer with X-IsRetriable true and the bare Service_Timeout code count
            // as retriable. The Permanent answer does not, even with X-IsRetriable True.
            Assert.Equal(new[] { true, false, true }, new[] { transient, permanent, timeout }.Select(parser.IsRetriableError));
            // Details are reported for the transient and Permanent categories but not for Success.
            // The timeout answer, with a code and no category, counts as having none.
            Assert.Equal(new[] { true, true, false, false }, new[] { transient, permanent, timeout, success }.Select(parser.ResponseContainsPptServiceErrorDetails));
            // GetErrorDetails gives the category then the code, keeps the category's case as sent,
            // and uses an empty string for a missing category.
            Assert.Equal(("transient", "DownloadFailed"), parser.GetErrorDetails(transient));
            Assert.Equal(("", "Service_Timeout"), parser.GetErrorDetails(timeout));
        }
    }
}
