/*
 * Write-only stream that buffers bytes in memory and sends them to the storage client in chunks.
 * Each FlushAsync snapshots the buffer, chains its upload onto uploadTask so uploads run one at a
 * time in write order, and starts a fresh buffer. With continuous upload on, a write that brings
 * the buffer to the chunk size triggers that flush itself. Each chunk then goes through
 * UploadChunk at its running byte offset, and a failed chunk stops the stream so later writes
 * throw; otherwise each flush sends its bytes through Upload. Disposing flushes and waits for the
 * remaining uploads.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Skype.CallingApps.Logging;

namespace Microsoft.Skype.CallingApps.ServiceClients.AsyncStorage
{
    internal class UploadStream : Stream
    {
        private readonly int chunkSizeLimit;
        private readonly string contentId;
        private readonly long maxUploadSizeLimit;
        private readonly string mediaType;
        private readonly IStreamingStorageClient storageClient;
        private readonly ILogger logger;
        private readonly Func<Task<string>> uploadObjectIdFactory;
        private readonly int memoryStreamCapacity;
        private readonly bool hasContinuousUpload;

        private MemoryStream buffer;
        private bool disposed;
        /// <summary>
        /// Byte offset in the stored content where the next chunk starts; Upload advances it as it
        /// takes each chunk.
        /// </summary>
        private int uploadOffset;
        /// <summary>
        /// Total bytes accepted since creation; flushing does not reset it, so Length and Position
        /// report the whole stream size.
        /// </summary>
        private int writtenBytes;
        /// <summary>
        /// Set when a chunk upload fails in continuous mode; WriteAsync then throws, and uploads
        /// already queued return without sending.
        /// </summary>
        private bool uploadStopped;
        private Exception uploadException;

        public override int WriteTimeout
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        internal Task UploadTask => uploadTask;

        /// <summary>
        /// Starts as an empty task so the first FlushAsync has something to chain onto. Each flush
        /// replaces it with the newest link, so awaiting it waits for every upload queued so far.
        /// </summary>
        private Task uploadTask = Task.Run(() => { });

        internal UploadStream(IStreamingStorageClient storageClient, ILogger logger, Func<Task<string>> uploadObjectIdFactory, string contentId, string mediaType, int chunkSizeLimit = 0, long maxUploadSizeLimit = 0, bool hasContinuousUpload = true)
        {
            CanRead = false;
            CanSeek = false;
            this.mediaType = mediaType;
            this.contentId = contentId;
            this.storageClient = storageClient;
            this.logger = logger;
            this.uploadObjectIdFactory = uploadObjectIdFactory;
            this.chunkSizeLimit = chunkSizeLimit;
            this.maxUploadSizeLimit = maxUploadSizeLimit;
            this.hasContinuousUpload = hasContinuousUpload;

            // This is a hack. The underlying stream is always going to be larger than the "chunk size".
            this.memoryStreamCapacity = chunkSizeLimit * 2;

            ResetBuffer();
        }

        public override bool CanRead { get; }

        public override bool CanSeek { get; }

        public override bool CanTimeout => false;

        public override bool CanWrite => true;

        public override long Length => writtenBytes;

        public override long Position
        {
            get { return Length; }
            set { throw new NotSupportedException(); }
        }

        public override Task CopyToAsync(Stream destination, int bufferSize, CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            try
            {
                if (disposing)
                {
                    // Flush blocks until all queued uploads finish, so the last partial chunk is
                    // sent before the buffer is released; any failure is logged below rather than
                    // thrown from Dispose.
                    Flush();

                    buffer.Dispose();
                    buffer = null;
                }
                disposed = true;
                base.Dispose(disposing);
            }
            catch (Exception exception)
            {
                logger.Error(exception, $"Exception on disposing {nameof(UploadStream)}");
            }
        }

        public override void Flush()
        {
            // Blocks on the whole upload chain; a failed upload surfaces here as an
            // AggregateException.
            FlushAsync(CancellationToken.None).Wait();
        }

        public override Task FlushAsync(CancellationToken cancellationToken)
        {
            // An empty buffer queues nothing but still returns the current chain, so FlushAsync
            // also serves as a wait for pending uploads.
            if (buffer.Length > 0)
            {
                // Copies the bytes before ResetBuffer disposes the buffer, so the queued upload
                // works on its own array.
                var data = buffer.ToArray();
                // The activity id is read here, on the writing thread, and handed to Upload so the
                // upload's logs carry the caller's correlation id.
                uploadTask = uploadTask
                    .LogBackgroundTaskResult(logger)
                    .ContinueWith(async _ => await Upload(System.Diagnostics.Trace.CorrelationManager.ActivityId, data, cancellationToken).ConfigureAwait(false), cancellationToken)
                    .Unwrap();

                ResetBuffer();
            }
            return uploadTask;
        }

        public override IAsyncResult BeginRead(byte[] data, int offset, int count, AsyncCallback callback, object state)
        {
            throw new NotSupportedException();
        }

        public override int EndRead(IAsyncResult asyncResult)
        {
            throw new NotSupportedException();
        }

        public override Task<int> ReadAsync(byte[] data, int offset, int count, CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }

        public override IAsyncResult BeginWrite(byte[] data, int offset, int count, AsyncCallback callback, object state)
        {
            return WriteAsync(data, offset, count).ToApm(callback, state);
        }

        public override void EndWrite(IAsyncResult asyncResult)
        {
            // Rethrows the first inner exception so callers see the write or upload error itself
            // rather than an AggregateException.
            try
            {
                ((Task)asyncResult).Wait();
            }
            catch (AggregateException aggregateException)
            {
                throw aggregateException.InnerException;
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override int Read(byte[] data, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override int ReadByte()
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] data, int offset, int count)
        {
            WriteAsync(data, offset, count).Wait();
        }

        public override Task WriteAsync(byte[] data, int offset, int count, CancellationToken cancellationToken)
        {
            if (uploadStopped)
            {
                throw new StreamUploadStoppedException("Stream uploading stopped", uploadException);
            }

            // The byte count and the chunk check run only after the bytes are in the buffer; the
            // check may start an upload, but the returned task does not wait for it.
            return buffer.WriteAsync(data, offset, count, cancellationToken)
                .ContinueWith(_ => writtenBytes += count, cancellationToken)
                .ContinueWith(_ => { UploadAndClearIfFullAndHasContinuousUpload(cancellationToken); }, cancellationToken);
        }

        public override void WriteByte(byte value)
        {
            Write(new[] { value }, 0, 1);
        }

        private void UploadAndClearIfFullAndHasContinuousUpload(CancellationToken cancellationToken = default(CancellationToken))
        {
            // With a 4096-byte limit, writes of 3000 and 3000 bytes flush once and send 6000
            // bytes, so a chunk can be larger than the limit.
            if (hasContinuousUpload && buffer.Length >= chunkSizeLimit)
            {
                FlushAsync(cancellationToken);
            }
        }

        private async Task Upload(Guid activityId, byte[] data, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Once the stream has stopped, chunks queued before the failure are dropped.
            if (uploadStopped)
            {
                return;
            }

            System.Diagnostics.Trace.CorrelationManager.ActivityId = activityId;
            var uploadObjectId = await uploadObjectIdFactory().ConfigureAwait(false);
            // Uploads run one at a time along uploadTask, so offsets follow write order: a
            // 6000-byte chunk goes at 0 and the next at 6000.
            var position = uploadOffset;
            uploadOffset += data.Length;

            if (hasContinuousUpload)
            {
                try
                {
                    await storageClient.UploadChunk(uploadObjectId, contentId, mediaType, data, position, maxUploadSizeLimit, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    var httpException = exception as HttpException;
                    if (httpException != null)
                    {
                        logger.Warning(exception, $"Stopping uploading for chunk: {uploadObjectId} - statusCode: {httpException.StatusCode}");
                    }
                    else
                    {
                        logger.Warning(exception, "Stopping uploading for chunk: " + uploadObjectId);
                    }

                    this.uploadStopped = true;
                    this.uploadException = exception;
                }
            }
            else
            {
                // Without continuous upload, exceptions here pass into uploadTask and surface from
                // Flush or FlushAsync.
                await storageClient.Upload(uploadObjectId, contentId, mediaType, data, cancellationToken).ConfigureAwait(false);
            }
        }

        private void ResetBuffer()
        {
            buffer?.Dispose();
            buffer = new MemoryStream(memoryStreamCapacity);
        }
    }
}
