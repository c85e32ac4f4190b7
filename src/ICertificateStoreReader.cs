/*
 * Looks up an X.509 certificate by thumbprint, by default in the local machine's personal (My)
 * store.
 */
using System.Security.Cryptography.X509Certificates;

namespace Microsoft.Skype.CallingApps.ServiceClients
{
    public interface ICertificateStoreReader
    {
        X509Certificate2 FindByThumbprint(string certificateThumbprint, StoreName storeName = StoreName.My, StoreLocation storeLocation = StoreLocation.LocalMachine);
    }
}
