/*
 * Turns a non-success response into an HttpException that carries the response and, when it can be
 * read, the body text. The body is read before EnsureSuccessStatusCode throws so that it can be
 * attached; successful responses are not read.
 */
using System.Net.Http;
using System.Threading.Tasks;

namespace Microsoft.Skype.CallingApps.ServiceClients
{
    public static class HttpResponseMessageExtensions
    {
        public static async Task EnsureSuccessStatusCodeExtended(this HttpResponseMessage response)
        {
            string content = null;
            try
            {
                if (!response.IsSuccessStatusCode)
                {
                    content = await TryExtractResponseContent(response);
                }

                response.EnsureSuccessStatusCode();
            }
            catch (HttpRequestException exception)
            {
                throw new HttpException(response, exception.Message, content, exception);
            }
        }

        /// <summary>
        /// Any failure while reading, and a missing Content, yield null, so extracting the body
        /// does not replace the status error.
        /// </summary>
        private static async Task<string> TryExtractResponseContent(HttpResponseMessage response)
        {
            try
            {
                if (response.Content != null)
                {
                    return await response.Content.ReadAsStringAsync();
                }
            }
            catch
            {
            }

            return null;
        }
    }
}
