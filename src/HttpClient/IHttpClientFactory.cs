/*
 * Supplies an HttpClient; the type parameter tells factories apart but is not used by the method.
 */
using System.Net.Http;

namespace Microsoft.Skype.CallingApps.ServiceClients.HttpClient
{
    public interface IHttpClientFactory<T>
    {
        System.Net.Http.HttpClient GetClient();
    }
}
