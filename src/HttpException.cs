/*
 * Exception for a failed HTTP response that keeps the response and its body text; the base message
 * appends the body, so message "Bad request" with content "x" gives "Bad request. Content: 'x'".
 */
using System;
using System.Net;
using System.Net.Http;

namespace Microsoft.Skype.CallingApps.ServiceClients
{
    public class HttpException : HttpRequestException
    {
        public HttpResponseMessage Response { get; }

        public HttpStatusCode StatusCode { get { return this.Response.StatusCode; } }

        public string Content { get; }

        public HttpException(HttpResponseMessage response, string message, string content, Exception innerException)
            : base($"{message}. Content: '{content}'", innerException)
        {
            this.Response = response;
            this.Content = content;
        }
    }
}
