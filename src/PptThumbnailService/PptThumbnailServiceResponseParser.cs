/*
 * Reads the error details the thumbnail service returns in response headers: whether an error is
 * reported, whether it may be retried, and its category and code. Header values are compared
 * case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Microsoft.Skype.CallingApps.ServiceClients.PptThumbnailService
{
    public class PptThumbnailServiceResponseParser : IPptThumbnailServiceResponseParser
    {
        public bool ResponseContainsPptServiceErrorDetails(HttpResponseMessage response)
        {
            // An error is reported when X-ErrorCategory is present and none of its values is
            // "Success"; a response without the header counts as no error.
            return response.Headers.Contains("X-ErrorCategory") && !IsHeaderContainsValue(response.Headers, "X-ErrorCategory", "Success");
        }

        public bool IsRetriableError(HttpResponseMessage response)
        {
            // Retriable when the category is Transient and X-IsRetriable is True, or when the code
            // is Service_Timeout, whatever the other headers say.
            return (IsHeaderContainsValue(response.Headers, "X-ErrorCategory", "Transient") &&
                   IsHeaderContainsValue(response.Headers, "X-IsRetriable", "True")) ||
                   IsHeaderContainsValue(response.Headers, "X-ErrorCode", "Service_Timeout");
        }

        public (string errorCategory, string errorCode) GetErrorDetails(HttpResponseMessage response)
        {
            return (GetHeaderValue(response.Headers, "X-ErrorCategory"), GetHeaderValue(response.Headers, "X-ErrorCode"));
        }

        private static bool IsHeaderContainsValue(HttpHeaders headers, string headerName, string value)
        {
            return GetHeaderValues(headers, headerName).Contains(value, StringComparer.OrdinalIgnoreCase);
        }

        private static string GetHeaderValue(HttpHeaders headers, string headerName)
        {
            // Only the first value is used, and an absent header gives an empty string, never
            // null.
            return GetHeaderValues(headers, headerName).FirstOrDefault() ?? string.Empty;
        }

        private static IEnumerable<string> GetHeaderValues(HttpHeaders headers, string headerName)
        {
            // Checked first because HttpHeaders.GetValues throws when the header is absent.
            if (!headers.Contains(headerName))
            {
                return Enumerable.Empty<string>();
            }

            return headers.GetValues(headerName) ?? Enumerable.Empty<string>();
        }
    }
}
