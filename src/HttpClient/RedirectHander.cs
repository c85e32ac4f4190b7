/*
 * Follows 301, 302 and 307 responses in a loop, resending the same request message to each
 * Location until a non-redirect status comes back. It throws HttpRequestException when such a
 * response lacks a Location header.
 */
namespace Microsoft.Skype.CallingApps.ServiceClients.HttpClient
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// This is a HTTP client message handler to avoid re-balanced response.
    /// </summary>
    public class RedirectHander : DelegatingHandler
    {
        /// <summary>
        /// This set is modeled after HTTP status code, 302, 307 and 301.
        /// </summary>
        private static readonly HashSet<HttpStatusCode> RedirectHttpCodes = new HashSet<HttpStatusCode>()
        {
            HttpStatusCode.Found, HttpStatusCode.RedirectKeepVerb, HttpStatusCode.Moved
        };

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            HttpResponseMessage response = null;

            do
            {
                if (response?.Headers.Location != null)
                {
                    request.RequestUri = new Uri(request.RequestUri, response.Headers.Location);
                    response.Dispose();
                }

                response = await base.SendAsync(request, cancellationToken);

                // Without this check, a redirect status with no Location would loop and resend to
                // the same URI.
                if (RedirectHttpCodes.Contains(response.StatusCode) && response.Headers.Location == null)
                {
                    throw new HttpRequestException($"Required header Location is missing in response with status code: {response.StatusCode}");
                }
            }
            while (RedirectHttpCodes.Contains(response.StatusCode));

            return response;
        }
    }
}
