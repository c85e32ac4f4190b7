using System.Net.Http;

namespace Microsoft.Skype.CallingApps.ServiceClients.PptThumbnailService
{
    /// <summary>
    /// Reads the error details that the thumbnail service sends in response headers.
    /// </summary>
    public interface IPptThumbnailServiceResponseParser
    {
        /// <summary>
        /// Response to differentiate between PPTs error code and other error code like DownloadFailures.
        /// </summary>
        /// <param name="response">PPt error Response</param>
        /// <returns>User visible error details about PPT Response</returns>
        bool ResponseContainsPptServiceErrorDetails(HttpResponseMessage response);

        /// <summary>
        /// This will help to tell if PPT thumbnail call is retriable or not.
        /// </summary>
        /// <param name="response">PPT service response.</param>
        /// <returns>bool representing if its able to retry to call thumbnail service</returns>
        bool IsRetriableError(HttpResponseMessage response);

        /// <summary>
        /// If response contains Error category and error code then it will return error category and code.
        /// </summary>
        /// <param name="response"></param>
        /// <returns>User visible error message</returns>
        (string errorCategory, string errorCode) GetErrorDetails(HttpResponseMessage response);
    }

    /// <summary>
    /// Header names read by the response parser.
    /// </summary>
    internal static class PptThumbnailServiceResponseHeaders
    {
        public const string ErrorCategory = "X-ErrorCategory";
        public const string IsRetriable = "X-IsRetriable";
        public const string ErrorCode = "X-ErrorCode";
        public const string ClientCorrelationId = "X-ClientCorrelationId";
    }
}
