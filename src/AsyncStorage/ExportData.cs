/*
 * Carries the identifiers for an export request: the document and view ids, the header name for
 * the export token, and optional AAD user and tenant ids that default to null.
 */
namespace Microsoft.Skype.CallingApps.ServiceClients.AsyncStorage
{
    public class ExportData
    {
        public string DocumentId { get; }

        public string ViewId { get; }

        public string AADUserId { get; }

        public string AADTenantId { get; }

        public string TokenHeaderName { get; }

        public ExportData(string documentId, string viewId, string tokenHeaderName, string aadUserId = null, string aadTenantId = null)
        {
            DocumentId = documentId;
            ViewId = viewId;
            TokenHeaderName = tokenHeaderName;
            AADUserId = aadUserId;
            AADTenantId = aadTenantId;
        }
    }
}
