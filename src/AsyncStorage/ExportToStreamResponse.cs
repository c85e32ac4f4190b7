/*
 * Flattens the streams object of a document-generation reply into export results: the video id,
 * four thumbnail sizes, an error code and HTTP status, and an error report lookup. The generation
 * result is copied first, so it is kept even when the streams fields are missing.
 */
using System;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace Microsoft.Skype.CallingApps.ServiceClients.AsyncStorage
{
    public class ExportToStreamResponse
    {
        public string ErrorCode { get; }

        public string ErrorHttpStatus { get; }

        public string VideoId { get; }

        public string ThumbnailExtraSmall { get; }

        public string ThumbnailSmall { get; }

        public string ThumbnailMedium { get; }

        public string ThumbnailLarge { get; }

        public DocumentGenerationResult DocumentGenerationResult { get; }

        public ILookup<string, ExportToStreamErrorReport> ErrorReport { get; }

        public ExportToStreamResponse(DocumentGenerationResponse documentGenerationResponse)
        {
            if (documentGenerationResponse == null)
            {
                throw new ArgumentNullException(nameof(documentGenerationResponse));
            }

            DocumentGenerationResult = documentGenerationResponse.Result;

            var jobject = documentGenerationResponse.Source;
            if (jobject == null)
            {
                ErrorCode = $"{HttpStatusCode.InternalServerError}";
                ErrorHttpStatus = $"{(int)HttpStatusCode.InternalServerError}";
                return;
            }

            // Every streams field uses null-conditional access, so a missing streams object or key
            // leaves the property null instead of throwing.
            ErrorCode = jobject["streams"]?["error_code"]?.Value<string>();
            ErrorHttpStatus = jobject["streams"]?["error_http_status"]?.Value<string>();
            VideoId = jobject["streams"]?["video_id"]?.Value<string>();
            ThumbnailExtraSmall = jobject["streams"]?["thumbnail_extra_small"]?.Value<string>();
            ThumbnailSmall = jobject["streams"]?["thumbnail_small"]?.Value<string>();
            ThumbnailMedium = jobject["streams"]?["thumbnail_medium"]?.Value<string>();
            ThumbnailLarge = jobject["streams"]?["thumbnail_large"]?.Value<string>();

            var errorReport = jobject["streams"]?["error_report"];
            // An absent or empty error_report leaves ErrorReport null, so callers must check for
            // null before looking anything up.
            if (errorReport != null && errorReport.HasValues)
            {
                // Grouping by Operation lets several reports for one operation share a key; asking
                // the lookup for an unknown key gives an empty sequence.
                ErrorReport = errorReport.ToObject<ExportToStreamErrorReport[]>().ToLookup(x => x.Operation);
            }
        }
    }
}
