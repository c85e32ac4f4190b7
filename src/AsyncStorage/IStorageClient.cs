/*
 * Contract for a storage client across an object's life. It creates an object with user
 * permissions and uploads content either at once or through a chunking stream. It triggers view
 * generation or export, downloads views, and manages expiry, permissions and deletion. Generation
 * calls return a DocumentGenerationResponse, whose IsFinal and IsRedirect guide polling. The
 * internal IStreamingStorageClient adds the positioned chunk upload that UploadStream uses when
 * continuous upload is on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Skype.CallingApps.ServiceClients.AsyncStorage;
using Microsoft.Skype.CallingApps.ServiceClients.TokenAuth;

namespace Microsoft.Skype.CallingApps.ServiceClients.AsyncStorage
{
    public interface IStorageClient
    {
        Task<string> CreateNewObject(string objectName, string objectType, IEnumerable<UserPermissions> userPermissions = null, CancellationToken cancellationToken = default(CancellationToken));

        Task UpdateObjectUserPermissions(string objectId, IEnumerable<UserPermissions> userPermissions, CancellationToken cancellationToken = default(CancellationToken));

        Task<Uri> Upload(string objectId, string contentId, string mediaType, byte[] data, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Takes a factory for the object id rather than the id itself, so the id is produced by
        /// the caller's code when asked for.
        /// </summary>
        Task<Stream> CreateUploadStream(Func<Task<string>> objectIdFactory, string contentId, string mediaType, int chunkSize = 0, long maxUploadSizeLimit = long.MaxValue, bool isResumable = true);

        Task<DocumentGenerationResponse> TriggerDocumentGeneration(string documentId, CancellationToken cancellationToken = default(CancellationToken));

        Task<DocumentGenerationResponse> TriggerDocumentGenerationForViewId(string documentId, string viewId, CancellationToken cancellationToken = default(CancellationToken));

        Task<DocumentGenerationResponse> Export(ExportData exportData, ITokenManager exportTokenManager, CancellationToken cancellationToken = default(CancellationToken));

        Task Delete(string objectId, CancellationToken cancellationToken);

        Task SetExpirationDate(string objectId, DateTime expirationTime, CancellationToken cancellationToken);

        Task SetExpirationPeriod(string objectId, TimeSpan expirationPeriod, CancellationToken cancellationToken);

        Task AddObjectUserPermissions(string objectId, IEnumerable<UserPermissions> userPermissions, CancellationToken cancellationToken);

        Task<DownloadObject> Download(string documentId, string viewId, CancellationToken cancellationToken);

        Uri GetContentUri(string documentId, string contentId);

        Uri GetViewUri(string documentId, string viewId);
    }
}

namespace Microsoft.Skype.CallingApps.ServiceClients.AsyncStorage
{
    internal interface IStreamingStorageClient : IStorageClient
    {
        /// <summary>
        /// Writes data at byte offset position within the content. UploadStream passes the running
        /// total of bytes already taken for upload: 0 first, then 4096 after a 4096-byte chunk.
        /// </summary>
        Task<Uri> UploadChunk(string objectId, string contentId, string mediaType, byte[] data, int position, long maxUploadSizeLimit, CancellationToken cancellationToken = default(CancellationToken));
    }
}
