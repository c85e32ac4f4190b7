/*
 * Wraps a storage service's object API in typed calls: create objects, set permissions and expiry,
 * upload content whole or in chunks, trigger document generation and export, download views. Every
 * network call funnels through Send into SendUnchecked, which takes a fresh token, resolves the
 * path against ServiceUri, adds the bearer and version headers and times the call with the
 * measurer. Send throws on a non-success status; PutContent calls SendUnchecked directly so it can
 * look at a 409 and try again. GetContentUri and GetViewUri build addresses on DistributionUri
 * without any request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Skype.CallingApps.Logging;
using Microsoft.Skype.CallingApps.ServiceClients.HttpClient;
using Microsoft.Skype.CallingApps.ServiceClients.TokenAuth;
using Microsoft.Skype.CallingApps.ServiceClients.Validation;
using Newtonsoft.Json.Linq;

namespace Microsoft.Skype.CallingApps.ServiceClients.AsyncStorage
{
    /// <summary>
    /// Client of the storage service. Every request carries the bearer token and the client version, and paths are
    /// relative to ServiceUri; content and view addresses are built on DistributionUri.
    /// </summary>
    public class StorageClient<TConfig> : IStreamingStorageClient
        where TConfig : IAsyncStorageConfiguration
    {
        private const string ObjectsPath = "v1/objects";
        /// <summary>
        /// Sent with the value "PlatformId/BuildVersion" taken from the configuration on every
        /// request.
        /// </summary>
        private const string ClientVersionHeader = "X-Client-Version";

        private readonly System.Net.Http.HttpClient httpClient;
        private readonly IOutgoingHttpOperationMeasurer outgoingHttpOperationMeasurer;
        private readonly TConfig config;
        private readonly ITokenManager tokenManager;
        private readonly ILogger logger;

        public StorageClient(
            IHttpClientFactory<StorageClient<TConfig>> httpClientFactory,
            IOutgoingHttpOperationMeasurer outgoingHttpOperationMeasurer,
            TConfig config,
            ITokenManager tokenManager,
            ILogger logger)
        {
            // Checked first because ValidateConfiguration reads its properties; configuration
            // errors are therefore raised before any of the other arguments are checked.
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            this.config = config;
            this.ValidateConfiguration();
            // GetClient is called once, and the client it returns serves every call this instance
            // makes.
            this.httpClient = httpClientFactory?.GetClient() ?? throw new ArgumentNullException(nameof(httpClientFactory));
            this.outgoingHttpOperationMeasurer = outgoingHttpOperationMeasurer ?? throw new ArgumentNullException(nameof(outgoingHttpOperationMeasurer));
            this.tokenManager = tokenManager ?? throw new ArgumentNullException(nameof(tokenManager));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task<string> CreateNewObject(string objectName, string objectType, IEnumerable<UserPermissions> userPermissions = null, CancellationToken cancellationToken = default)
        {
            // Null permissions are sent as an empty JSON object, not omitted.
            var body = new JObject
            {
                ["type"] = objectType,
                ["filename"] = objectName,
                ["permissions"] = ToJson(userPermissions ?? Enumerable.Empty<UserPermissions>()),
            };

            var response = await this.Send(HttpMethod.Post, ObjectsPath, Json(body), nameof(this.CreateNewObject), cancellationToken);
            // A response with no "id" field yields null rather than an exception, and that null is
            // logged and returned.
            string objectId = JObject.Parse(await response.Content.ReadAsStringAsync())["id"]?.Value<string>();
            this.logger.Verbose($"Created storage object {objectId} of type {objectType}");
            return objectId;
        }

        public async Task UpdateObjectUserPermissions(string objectId, IEnumerable<UserPermissions> userPermissions, CancellationToken cancellationToken = default)
        {
            // Unlike CreateNewObject, userPermissions must not be null here, because ToJson
            // enumerates it directly; this call and AddObjectUserPermissions differ only in PUT
            // versus POST on the same path.
            await this.Send(HttpMethod.Put, ObjectPath(objectId, "permissions"), Json(ToJson(userPermissions)), nameof(this.UpdateObjectUserPermissions), cancellationToken);
        }

        public async Task AddObjectUserPermissions(string objectId, IEnumerable<UserPermissions> userPermissions, CancellationToken cancellationToken)
        {
            await this.Send(HttpMethod.Post, ObjectPath(objectId, "permissions"), Json(ToJson(userPermissions)), nameof(this.AddObjectUserPermissions), cancellationToken);
        }

        public Task<Uri> Upload(string objectId, string contentId, string mediaType, byte[] data, CancellationToken cancellationToken = default)
        {
            // Null range: the whole body goes out in one PUT with no Content-Range header.
            return this.PutContent(objectId, contentId, mediaType, data, null, nameof(this.Upload), cancellationToken);
        }

        public Task<Uri> UploadChunk(string objectId, string contentId, string mediaType, byte[] data, int position, long maxUploadSizeLimit, CancellationToken cancellationToken = default)
        {
            // The cast to long keeps position plus length from overflowing int. Example: position
            // 1000 with 500 bytes gives end 1500, which is allowed when the limit is 1500, and a
            // header of bytes 1000-1499, since the range is inclusive.
            long end = (long)position + data.Length;
            if (end > maxUploadSizeLimit)
            {
                throw new ArgumentOutOfRangeException(nameof(data), $"Upload of {objectId} would reach {end} bytes, past the limit of {maxUploadSizeLimit} bytes");
            }

            return this.PutContent(objectId, contentId, mediaType, data, new ContentRangeHeaderValue(position, end - 1), nameof(this.UploadChunk), cancellationToken);
        }

        public Task<Stream> CreateUploadStream(Func<Task<string>> objectIdFactory, string contentId, string mediaType, int chunkSize = 0, long maxUploadSizeLimit = long.MaxValue, bool isResumable = true)
        {
            // No request is made here; the returned task is already complete, and the stream
            // receives this client together with objectIdFactory to do the actual work.
            return Task.FromResult<Stream>(new UploadStream(this, this.logger, objectIdFactory, contentId, mediaType, chunkSize, maxUploadSizeLimit, isResumable));
        }

        public Task<DocumentGenerationResponse> TriggerDocumentGeneration(string documentId, CancellationToken cancellationToken = default)
        {
            // A GET on the status path, bounded by DocumentGenerationTimeout.
            return this.GetGenerationResponse(HttpMethod.Get, ObjectPath(documentId, "status"), null, nameof(this.TriggerDocumentGeneration), cancellationToken);
        }

        public Task<DocumentGenerationResponse> TriggerDocumentGenerationForViewId(string documentId, string viewId, CancellationToken cancellationToken = default)
        {
            return this.GetGenerationResponse(HttpMethod.Get, ObjectPath(documentId, "views", viewId, "status"), null, nameof(this.TriggerDocumentGenerationForViewId), cancellationToken);
        }

        public async Task<DocumentGenerationResponse> Export(ExportData exportData, ITokenManager exportTokenManager, CancellationToken cancellationToken = default)
        {
            if (exportData == null)
            {
                throw new ArgumentNullException(nameof(exportData));
            }

            if (exportTokenManager == null)
            {
                throw new ArgumentNullException(nameof(exportTokenManager));
            }

            var body = new JObject();
            // Null ids are left out of the body entirely instead of being sent as JSON null.
            if (exportData.AADUserId != null)
            {
                body["aad_user_id"] = exportData.AADUserId;
            }

            if (exportData.AADTenantId != null)
            {
                body["aad_tenant_id"] = exportData.AADTenantId;
            }

            // The export token comes from a separate token manager and goes in the header named by
            // TokenHeaderName, alongside the regular bearer token that SendUnchecked adds.
            var exportToken = await exportTokenManager.Get(cancellationToken);
            return await this.GetGenerationResponse(
                HttpMethod.Post,
                ObjectPath(exportData.DocumentId, "views", exportData.ViewId, "export"),
                Json(body),
                nameof(this.Export),
                cancellationToken,
                (exportData.TokenHeaderName, exportToken.AccessToken));
        }

        public async Task Delete(string objectId, CancellationToken cancellationToken)
        {
            await this.Send(HttpMethod.Delete, ObjectPath(objectId), null, nameof(this.Delete), cancellationToken);
        }

        public async Task SetExpirationDate(string objectId, DateTime expirationTime, CancellationToken cancellationToken)
        {
            // Converted to UTC and written with whole seconds and a literal Z, so fractions of a
            // second are dropped; the invariant culture keeps the digits and separators fixed.
            var body = new JObject { ["expiration_time"] = expirationTime.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) };
            await this.Send(HttpMethod.Put, ObjectPath(objectId, "expiration"), Json(body), nameof(this.SetExpirationDate), cancellationToken);
        }

        public async Task SetExpirationPeriod(string objectId, TimeSpan expirationPeriod, CancellationToken cancellationToken)
        {
            // The cast truncates toward zero: a period of 90.7 seconds is sent as 90.
            var body = new JObject { ["expiration_period"] = (long)expirationPeriod.TotalSeconds };
            await this.Send(HttpMethod.Put, ObjectPath(objectId, "expiration"), Json(body), nameof(this.SetExpirationPeriod), cancellationToken);
        }

        public async Task<DownloadObject> Download(string documentId, string viewId, CancellationToken cancellationToken)
        {
            var response = await this.Send(HttpMethod.Get, ObjectPath(documentId, "views", viewId), null, nameof(this.Download), cancellationToken);
            var content = response.Content;
            // The stream is handed to the caller without disposing the response. A missing
            // Content-Length gives a length of 0, and a missing Content-Type gives a null media
            // type.
            return new DownloadObject(await content.ReadAsStreamAsync(), content.Headers.ContentLength ?? 0, content.Headers.ContentType?.MediaType);
        }

        public Uri GetContentUri(string documentId, string contentId)
        {
            // Built only from configuration, with no request and no token.
            return new Uri(this.config.DistributionUri, ObjectPath(documentId, "content", contentId));
        }

        public Uri GetViewUri(string documentId, string viewId)
        {
            return new Uri(this.config.DistributionUri, ObjectPath(documentId, "views", viewId));
        }

        /// <summary>
        /// A conflict is tried again up to UploadConflictRetryCount times; the last answer decides.
        /// </summary>
        private async Task<Uri> PutContent(string objectId, string contentId, string mediaType, byte[] data, ContentRangeHeaderValue range, string operationName, CancellationToken cancellationToken)
        {
            // With UploadConflictRetryCount set to 2, there are up to three PUTs, and a third 409
            // is thrown by EnsureSuccessStatusCodeExtended. Each try builds fresh content, and
            // SendUnchecked builds a fresh request, because a request message cannot be sent
            // twice.
            for (int attempt = 0; ; attempt++)
            {
                var content = new ByteArrayContent(data);
                content.Headers.ContentType = MediaTypeHeaderValue.Parse(mediaType);
                content.Headers.ContentRange = range;
                var response = await this.SendUnchecked(HttpMethod.Put, ObjectPath(objectId, "content", contentId), content, operationName, cancellationToken);
                // Only a 409 is tried again, and it is retried at once with no delay; any other
                // failure is thrown on the first answer.
                if (response.StatusCode == HttpStatusCode.Conflict && attempt < this.config.UploadConflictRetryCount)
                {
                    // Counts tries from 1: with a retry count of 2, the first conflict logs "try 1
                    // of 3".
                    this.logger.Warning($"Upload conflict on {objectId}, try {attempt + 1} of {this.config.UploadConflictRetryCount + 1}");
                    continue;
                }

                await response.EnsureSuccessStatusCodeExtended();
                return this.GetContentUri(objectId, contentId);
            }
        }

        /// <summary>
        /// The generation calls give up after DocumentGenerationTimeout.
        /// </summary>
        private async Task<DocumentGenerationResponse> GetGenerationResponse(HttpMethod method, string path, HttpContent content, string operationName, CancellationToken cancellationToken, params (string name, string value)[] headers)
        {
            // The linked token fires on either the caller's cancellation or the timeout, and both
            // surface as a cancellation of the send.
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                timeout.CancelAfter(this.config.DocumentGenerationTimeout);
                var response = await this.Send(method, path, content, operationName, timeout.Token, headers);
                return new DocumentGenerationResponse(JObject.Parse(await response.Content.ReadAsStringAsync()));
            }
        }

        private async Task<HttpResponseMessage> Send(HttpMethod method, string path, HttpContent content, string operationName, CancellationToken cancellationToken, params (string name, string value)[] headers)
        {
            var response = await this.SendUnchecked(method, path, content, operationName, cancellationToken, headers);
            await response.EnsureSuccessStatusCodeExtended();
            return response;
        }

        private async Task<HttpResponseMessage> SendUnchecked(HttpMethod method, string path, HttpContent content, string operationName, CancellationToken cancellationToken, params (string name, string value)[] headers)
        {
            // A token is fetched for every request, so each call uses whatever the token manager
            // currently holds.
            var token = await this.tokenManager.Get(cancellationToken);
            var request = new HttpRequestMessage(method, new Uri(this.config.ServiceUri, path)) { Content = content };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);
            request.Headers.Add(ClientVersionHeader, $"{this.config.PlatformId}/{this.config.BuildVersion}");
            foreach (var (name, value) in headers)
            {
                // HttpRequestHeaders.Add validates the name, so a content header such as
                // Content-Type passed here would throw.
                request.Headers.Add(name, value);
            }

            // Only the send itself is measured; the status check in Send runs after the
            // measurement ends.
            return await this.outgoingHttpOperationMeasurer.MeasureAsync(
                async () => await this.httpClient.SendAsync(request, cancellationToken),
                operationName);
        }

        private static string ObjectPath(string objectId, params string[] segments)
        {
            // Every segment, the id included, is escaped, so ObjectPath("a/b", "views", "v 1")
            // gives "v1/objects/a%2Fb/views/v%201" and an id cannot add path levels.
            return ObjectsPath + "/" + string.Join("/", new[] { objectId }.Concat(segments).Select(Uri.EscapeDataString));
        }

        private static JObject ToJson(IEnumerable<UserPermissions> userPermissions)
        {
            var permissions = new JObject();
            foreach (var user in userPermissions)
            {
                // A user name that appears twice keeps only its last permissions, because the
                // indexer overwrites the earlier entry.
                permissions[user.UserName] = new JArray(user.Permissions);
            }

            return permissions;
        }

        private static StringContent Json(JObject body)
        {
            // Compact JSON; StringContent labels it application/json with charset utf-8.
            return new StringContent(body.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");
        }

        private void ValidateConfiguration()
        {
            // Only these three settings are checked, each by throwing on null, and for
            // BuildVersion also on empty.
            ConfigurationValidation.ThrowOnNull<TConfig>(this.config.ServiceUri, nameof(this.config.ServiceUri));
            ConfigurationValidation.ThrowOnNull<TConfig>(this.config.DistributionUri, nameof(this.config.DistributionUri));
            ConfigurationValidation.ThrowOnNullOrEmpty<TConfig>(this.config.BuildVersion, nameof(this.config.BuildVersion));
        }
    }
}
