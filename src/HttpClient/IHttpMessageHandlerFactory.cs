/*
 * Supplies the HttpMessageHandler that HTTP clients send their requests through.
 */
using System.Net.Http;

namespace Microsoft.Skype.CallingApps.ServiceClients.HttpClient
{
    public interface IHttpMessageHandlerFactory
    {
        HttpMessageHandler GetMessageHandler();
    }
}
