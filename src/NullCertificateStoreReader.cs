/*
 * Certificate store reader that finds nothing: FindByThumbprint ignores the thumbprint, store name
 * and location and returns null.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography.X509Certificates;

namespace Microsoft.Skype.CallingApps.ServiceClients
{
    [ExcludeFromCodeCoverage]
    public class NullCertificateStoreReader : ICertificateStoreReader
    {
        public X509Certificate2 FindByThumbprint(string certificateThumbprint, StoreName storeName = StoreName.My, StoreLocation storeLocation = StoreLocation.LocalMachine) => null;
    }
}
