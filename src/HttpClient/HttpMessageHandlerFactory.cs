/*
 * Default handler factory that returns a new HttpClientHandler on each call; HttpClientFactory
 * then configures it and wraps it in its pipeline.
 */
namespace Microsoft.Skype.CallingApps.ServiceClients.HttpClient
{
    using System.Diagnostics.CodeAnalysis;
    using System.Net.Http;

    [ExcludeFromCodeCoverage]
    public class HttpMessageHandlerFactory : IHttpMessageHandlerFactory
    {
        public HttpMessageHandler GetMessageHandler()
        {
            return new HttpClientHandler();
        }
    }
}
