/*
 * Copies an HttpRequestMessage so it can be sent again, optionally with another method or URI. The
 * two shorter overloads forward to the full one with the source's method and URI. The full
 * overload copies the version, headers and properties, then buffers the body into a new byte-array
 * content.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Microsoft.Skype.CallingApps.ServiceClients
{
    public static class HttpRequestMessageExtensions
    {
        public static async Task<HttpRequestMessage> CloneAsync(this HttpRequestMessage request)
        {
            return await CloneAsync(request, request.Method, request.RequestUri).ConfigureAwait(false);
        }

        public static async Task<HttpRequestMessage> CloneAsync(this HttpRequestMessage request, Uri requestUri)
        {
            return await CloneAsync(request, request.Method, requestUri).ConfigureAwait(false);
        }

        public static async Task<HttpRequestMessage> CloneAsync(this HttpRequestMessage request, HttpMethod httpMethod, Uri requestUri)
        {
            var clone = new HttpRequestMessage(httpMethod, requestUri)
            {
                Version = request.Version,
            };
            foreach (var header in request.Headers)
            {
                clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            foreach (var property in request.Properties)
            {
                clone.Properties.Add(property);
            }

            // Reading the whole body into bytes gives the clone its own content object; a null
            // source body leaves the clone without content.
            if (request.Content != null)
            {
                var requestContent = await request.Content.ReadAsByteArrayAsync();

                clone.Content = new ByteArrayContent(requestContent);
                // Clear drops any headers the new content adds by itself, so the content headers
                // afterwards are just those copied from the source.
                clone.Content.Headers.Clear();

                if (request.Content.Headers != null)
                {
                    foreach (var contentHeader in request.Content.Headers)
                    {
                        clone.Content.Headers.TryAddWithoutValidation(contentHeader.Key, contentHeader.Value);
                    }
                }
            }

            return clone;
        }
    }
}
