/*
 * Exercises StorageClient against a ScriptedHandler whose queued steps play the storage service.
 * The checks cover both the values the client returns and the requests it sent, by their index in
 * Sent. The first test follows one object through creation, a chunked upload stream, view
 * generation polling, download and the distribution address. The others cover conflict retries, a
 * chunk range check, a failed chunk stopping the stream, and the export call. Each test gets a
 * fresh handler because xUnit builds a new class instance per test.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Skype.CallingApps.ServiceClients;
using Microsoft.Skype.CallingApps.ServiceClients.AsyncStorage;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServiceClients.Tests
{
    public class StorageClientTests
    {
        private class StorageConfig : IAsyncStorageConfiguration
        {
            public Uri ServiceUri => new Uri("https://store.test/");
            public Uri DistributionUri => new Uri("https://cdn.test/dist/");
            public TimeSpan DocumentGenerationTimeout => TimeSpan.FromSeconds(5);
            /// <summary>
            /// Allows two retries after the first attempt, so an upload makes at most three
            /// requests on repeated 409 Conflict answers.
            /// </summary>
            public int UploadConflictRetryCount => 2;
            /// <summary>
            /// Together with PlatformId this yields the X-Client-Version value 7/1.2.3 expected on
            /// every request.
            /// </summary>
            public string BuildVersion => "1.2.3";
            public int PlatformId => 7;
        }

        private readonly ScriptedHandler handler = new ScriptedHandler();

        /// <summary>
        /// A new client per call, all sharing this test's handler and sending the fixed bearer
        /// token tok.
        /// </summary>
        private StorageClient<StorageConfig> Client() =>
            new StorageClient<StorageConfig>(this.handler.Factory<StorageClient<StorageConfig>>(), Stand.Measurer, new StorageConfig(), new FixedTokenManager("tok"), Stand.Logger);

        [Fact]
        public async Task ObjectIsCreatedStreamedInChunksGeneratedAndDownloaded()
        {
            var uploaded = new StringBuilder();
            this.handler.Then(HttpStatusCode.Created, "{\"id\":\"obj-1\"}");
            // One step per expected chunk. Each appends the chunk body, so the download step can
            // return exactly what was uploaded.
            for (int chunk = 0; chunk < 3; chunk++)
            {
                this.handler.Then(request => { uploaded.Append(request.Content.ReadAsStringAsync().Result); return new HttpResponseMessage(HttpStatusCode.Created); });
            }

            this.handler
                .Then(HttpStatusCode.OK, "{\"content_state\":\"ready\",\"view_state\":\"in progress\"}")
                .Then(HttpStatusCode.OK, "{\"content_state\":\"ready\",\"view_state\":\"ready\",\"view_length\":25,\"view_content_type\":\"text/plain\"}")
                .Then(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(uploaded.ToString(), Encoding.UTF8, "text/plain") });
            IStorageClient client = Client();

            string id = await client.CreateNewObject("notes.txt", "document", new[] { new UserPermissions("8:alice", new[] { "read" }) });
            // The stream uses chunkSize 8 and the writes are 5 bytes each. After 5 bytes nothing
            // is sent; at 10 the whole 10 bytes go out as bytes 0-9. The same gives 10-19, and
            // disposing sends the last 5 as 20-24, which is why three chunk steps are queued.
            using (var stream = await client.CreateUploadStream(() => Task.FromResult(id), "text", "text/plain", chunkSize: 8))
            {
                foreach (var part in new[] { "aaaaa", "bbbbb", "ccccc", "ddddd", "eeeee" })
                {
                    await stream.WriteAsync(Encoding.UTF8.GetBytes(part), 0, 5);
                }
            }

            DocumentGenerationResponse status;
            int polls = 0;
            // The first status answer is still in progress, so the loop runs twice before IsFinal
            // holds.
            do
            {
                status = await client.TriggerDocumentGenerationForViewId(id, "txt");
                polls++;
            }
            while (!status.IsFinal);
            var download = await client.Download(id, "txt", default);

            Assert.Equal("obj-1", id);
            Assert.Equal(2, polls);
            Assert.Equal(DocumentGenerationResult.Success, status.Result);
            Assert.Equal("aaaaabbbbbcccccdddddeeeee", new StreamReader(download.Stream).ReadToEnd());
            Assert.Equal("text/plain", download.ContentType);
            var create = this.handler.Sent[0];
            Assert.Equal("POST https://store.test/v1/objects", $"{create.Method} {create.Uri}");
            Assert.True(JToken.DeepEquals(JObject.Parse("{\"type\":\"document\",\"filename\":\"notes.txt\",\"permissions\":{\"8:alice\":[\"read\"]}}"), JObject.Parse(create.Body)));
            // Sent holds the create at 0, the three chunks at 1 to 3, the two status polls at 4
            // and 5, and the download at 6.
            var chunks = this.handler.Sent.Skip(1).Take(3).ToList();
            Assert.All(chunks, chunk => Assert.Equal("PUT /v1/objects/obj-1/content/text", $"{chunk.Method} {chunk.Uri.AbsolutePath}"));
            Assert.Equal(new[] { "bytes 0-9/*", "bytes 10-19/*", "bytes 20-24/*" }, chunks.Select(chunk => chunk.Header("Content-Range")));
            Assert.All(this.handler.Sent, request => Assert.Equal("Bearer tok", request.Header("Authorization")));
            Assert.All(this.handler.Sent, request => Assert.Equal("7/1.2.3", request.Header("X-Client-Version")));
            Assert.Equal("/v1/objects/obj-1/views/txt/status", this.handler.Sent[4].Uri.AbsolutePath);
            Assert.Equal("/v1/objects/obj-1/views/txt", this.handler.Sent[6].Uri.AbsolutePath);
            // GetViewUri sends nothing; it is built from DistributionUri rather than ServiceUri.
            Assert.Equal("https://cdn.test/dist/v1/objects/obj-1/views/txt", client.GetViewUri(id, "txt").AbsoluteUri);
        }

        [Fact]
        public async Task AConflictIsTriedAgainUpToTheRetryCountThenSurfaces()
        {
            // The first upload gets one conflict and then succeeds. The second gets three
            // conflicts, which uses up both retries, and the last body, locked, is what the
            // exception carries.
            this.handler
                .Then(HttpStatusCode.Conflict).Then(HttpStatusCode.Created)
                .Then(HttpStatusCode.Conflict).Then(HttpStatusCode.Conflict).Then(HttpStatusCode.Conflict, "locked");
            var client = Client();

            Uri address = await client.Upload("obj 1", "c/1", "text/plain", Encoding.UTF8.GetBytes("x"));
            var error = await Assert.ThrowsAsync<HttpException>(() => client.Upload("obj-2", "c", "text/plain", Encoding.UTF8.GetBytes("y")));

            // Object id and content name are escaped as path segments: the space becomes %20 and
            // the slash in c/1 becomes %2F.
            Assert.Equal("https://cdn.test/dist/v1/objects/obj%201/content/c%2F1", address.AbsoluteUri);
            Assert.Equal(HttpStatusCode.Conflict, error.StatusCode);
            Assert.Equal("locked", error.Content);
            // Two requests for the first upload plus three for the second.
            Assert.Equal(5, this.handler.Sent.Count);
        }

        [Fact]
        public async Task AChunkPastTheSizeLimitThrowsBeforeSending()
        {
            // Ten bytes starting at 95 would run past 100, so the call is refused before any
            // request goes out.
            await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => Client().UploadChunk("obj-1", "c", "text/plain", new byte[10], 95, 100));
            Assert.Empty(this.handler.Sent);
        }

        [Fact]
        public async Task AFailedChunkStopsTheStream()
        {
            this.handler.Then(HttpStatusCode.InternalServerError, "disk full");
            var stream = await Client().CreateUploadStream(() => Task.FromResult("obj-1"), "c", "text/plain", chunkSize: 4);

            // Four bytes fill the 4-byte chunk, which is sent and answered with 500, yet neither
            // this write nor the flush throws.
            await stream.WriteAsync(new byte[4], 0, 4);
            await stream.FlushAsync();
            // The stored failure surfaces on the next write, wrapped in
            // StreamUploadStoppedException, and no further chunk is sent.
            var stopped = await Assert.ThrowsAsync<StreamUploadStoppedException>(() => stream.WriteAsync(new byte[4], 0, 4));

            Assert.Equal("disk full", Assert.IsType<HttpException>(stopped.InnerException).Content);
            Assert.Single(this.handler.Sent);
        }

        [Fact]
        public async Task ExportSendsTheExportTokenAndItsStreamErrorsAreGroupedByOperation()
        {
            // The error_report lists three errors. The client groups them by operation and keeps
            // the upload errors in reply order, A then C.
            var reply = new JObject
            {
                ["view_state"] = "failed",
                ["streams"] = new JObject
                {
                    ["error_code"] = "Forbidden",
                    ["error_http_status"] = "403",
                    ["error_report"] = JArray.Parse("[{\"operation\":\"upload\",\"error_code\":\"A\"},{\"operation\":\"authorize\",\"error_code\":\"B\"},{\"operation\":\"upload\",\"error_code\":\"C\"}]"),
                },
            };
            this.handler.Then(HttpStatusCode.OK, reply.ToString());

            // The export token comes from the second manager, exp. It is sent under the header
            // name given in ExportData rather than as the bearer token tok.
            var export = new ExportToStreamResponse(await Client().Export(new ExportData("doc", "mp4", "X-Export-Token", "user-1"), new FixedTokenManager("exp")));

            Assert.Equal(DocumentGenerationResult.Failed, export.DocumentGenerationResult);
            Assert.Equal("403", export.ErrorHttpStatus);
            Assert.Equal(new[] { "A", "C" }, export.ErrorReport["upload"].Select(report => report.ErrorCode));
            Assert.Single(export.ErrorReport["authorize"]);
            var request = this.handler.Sent.Single();
            Assert.Equal("POST /v1/objects/doc/views/mp4/export", $"{request.Method} {request.Uri.AbsolutePath}");
            Assert.Equal("exp", request.Header("X-Export-Token"));
            Assert.Equal("{\"aad_user_id\":\"user-1\"}", request.Body);
        }
    }
}
