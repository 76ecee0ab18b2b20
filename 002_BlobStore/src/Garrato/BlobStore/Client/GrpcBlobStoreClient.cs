/*
 * Wraps a generated gRPC blob store client so that callers work with streams, Guids and report
 * types instead of protocol messages. Uploads go out as a client stream of chunks of up to 32 KB,
 * and the server's single reply becomes a StoreReport. Fetches copy each server-streamed chunk
 * into a caller's stream, chosen either by blob id or by a top key and level. Push and Pull turn
 * streamed progress, final report or error messages into a sequence of SyncReturnValues.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using Garrato.BlobStore;
using Garrato.BlobStore.Grpc;
using Google.Protobuf;
using Grpc.Core;
using StoreReport = Garrato.BlobStore.StoreReport;

namespace Garrato.BlobStore.Client;

public class GrpcBlobStoreClient
{
    /// <summary>
    /// Every call in this class goes through this injected generated client; the class never
    /// creates or disposes it.
    /// </summary>
    private readonly Grpc.BlobStore.BlobStoreClient _client;

    public GrpcBlobStoreClient(Grpc.BlobStore.BlobStoreClient client)
    {
        _client = client;
    }

    /// <summary>
    /// Returns the server's report. The stream is read until ReadAsync yields zero bytes, and only
    /// then is the upload completed.
    /// </summary>
    public async Task<StoreReport> StoreFile(Stream stream, Guid correlationId,
        CancellationToken cancellationToken = default)

    {
        var trailers = new Metadata();
        // The caller's correlation id travels as metadata on the call, as in every method here
        // except GetBlobInformation.
        trailers.Add("X-Correlation-Id", correlationId.ToString());
        using var request = _client.Store(trailers);
        // The rented array may be longer than requested, so the slice below caps each read, and so
        // each message, at exactly 32768 bytes.
        var bufferData = ArrayPool<byte>.Shared.Rent(32768);

        var buffer = bufferData.AsMemory(0, 32768);
        var totalRead = 0L;
        // One message instance is reused for every chunk; only its Data is replaced before each
        // write.
        var message = new StoreRequest();
        // On cancellation the loop exits and the call throws below before the upload is
        // completed, so a cancelled call does not store a partial stream.
        while (!cancellationToken.IsCancellationRequested)
        {
            var bytesRead = await stream.ReadAsync(buffer, cancellationToken);
            var readingBuffer = buffer[..bytesRead];
            // This stream is finished
            if (bytesRead == 0)
                break;
            // UnsafeWrap points at the pooled buffer without copying, so the awaited write must
            // finish before the next ReadAsync overwrites it. When every read fills the buffer, a
            // 70000-byte stream goes out as 32768, 32768 and 4464-byte messages.
            message.Data = UnsafeByteOperations.UnsafeWrap(readingBuffer);
            await request.RequestStream.WriteAsync(message, cancellationToken);
            totalRead += bytesRead;
        }


        cancellationToken.ThrowIfCancellationRequested();
        // Tells the server that no more chunks follow; the single response is awaited only after
        // this.
        await request.RequestStream.CompleteAsync();
        var result = await request;
        ArrayPool<byte>.Shared.Return(bufferData);
        // A reply whose blob id is not a valid Guid is raised as a general exception instead of
        // being returned.
        if (!Guid.TryParse(result.BlobStoreId, out var id)) throw new Exception("Failed to parse the blob store id");
        return new StoreReport()
        {
            BlobStoreId = id,
            TotalSize = result.TotalSize,
            DuplicatedBytes = result.DuplicatedBytes,
            TotalChunks = result.TotalChunks,
            DuplicatedChunks = result.DuplicatedChunks
        };
    }

    /// <summary>
    /// Selects the blob by its id and appends each received chunk, in order, to the caller's
    /// stream.
    /// </summary>
    public async Task FetchFile(Stream stream, Guid id, Guid correlationId, CancellationToken cancellationToken = default)
    {
        var request = new FetchRequest()
        {
            BlobStoreId = id.ToString()
        };
        var trailers = new Metadata();
        trailers.Add("X-Correlation-Id", correlationId.ToString());


        using var response = _client.Fetch(request, trailers, cancellationToken: cancellationToken);
        await foreach (var fetchResponse in response.ResponseStream.ReadAllAsync(cancellationToken))
        {
            // Each chunk is copied into a new array before it is written.
            var data = fetchResponse.Data.ToArray();
            await stream.WriteAsync(data, cancellationToken);
        }
    }

    /// <summary>
    /// Selects the blob by top key and level instead of by id; BlobStoreId is left unset in the
    /// request.
    /// </summary>
    public async Task FetchFile(Stream stream, string topKey, short topLevel, Guid correlationId,
        CancellationToken cancellationToken = default)
    {
        var request = new FetchRequest()
        {
            TopKey = topKey,
            TopLevel = topLevel,
        };
        var trailers = new Metadata();
        trailers.Add("X-Correlation-Id", correlationId.ToString());
        
        using var response = _client.Fetch(request, trailers, cancellationToken: cancellationToken);
        await foreach (var fetchResponse in response.ResponseStream.ReadAllAsync(cancellationToken))
        {
            var data = fetchResponse.Data.ToArray();
            await stream.WriteAsync(data, cancellationToken);
        }
    }

    public async Task<BlobInformation> GetBlobInformation(Guid id, CancellationToken cancellationToken = default)
    {
        var request = new GetBlobInfoRequest()
        {
            BlobStoreId = id.ToString()
        };
        var response = await _client.GetBlobInfoAsync(request, cancellationToken: cancellationToken);
        return new BlobInformation()
        {
            BlobStoreId = Guid.Parse(response.BlobStoreId),
            Size = response.Size
        };
    }

    public async IAsyncEnumerable<SyncReturnValues> Push(
        Guid id,
        Guid correlationId,
        bool forcePush,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)

    {
        var request = new PushRequest()
        {
            BlobStoreId = id.ToString(),
            Force = forcePush
        };
        var trailers = new Metadata();
        trailers.Add("X-Correlation-Id", correlationId.ToString());
        // The call has a deadline three hours from now in UTC; gRPC ends the call with a deadline
        // error after that.
        using var call = _client.Push(
            request,
            trailers,
            DateTime.UtcNow.AddHours(3),

            cancellationToken);
        await foreach (var message in call.ResponseStream.ReadAllAsync(cancellationToken))
        {
            // Progress becomes a (total, transferred) tuple and a final report becomes a
            // SyncReport, both converted to SyncReturnValues. An error message or an unset result
            // throws and ends the enumeration.
            yield return message.ResultCase switch
            {
                PushResponse.ResultOneofCase.SyncProgress => (message.SyncProgress.TotalBytes,
                    message.SyncProgress.BytesTransferred),
                PushResponse.ResultOneofCase.SyncReport => CreateSyncReport(message.SyncReport),
                PushResponse.ResultOneofCase.Error => throw new Exception(message.Error.ErrorMessage),
                _ => throw new ArgumentOutOfRangeException()
            };
        }
    }

    public async IAsyncEnumerable<SyncReturnValues> Pull(Guid id, bool force, Guid correlationId,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var request = new PullRequest()
        {
            BlobStoreId = id.ToString(),
            Force = force
        };
        var trailers = new Metadata();
        trailers.Add("X-Correlation-Id", correlationId.ToString());
        // Unlike Push, this call is given no deadline.
        using var call = _client.Pull(request, trailers, cancellationToken: cancellationToken);
        await foreach (var message in call.ResponseStream.ReadAllAsync(cancellationToken))
        {
            yield return message.ResultCase switch
            {
                PullResponse.ResultOneofCase.SyncProgress => (message.SyncProgress.TotalBytes,
                    message.SyncProgress.BytesTransferred),
                PullResponse.ResultOneofCase.SyncReport => CreateSyncReport(message.SyncReport),
                PullResponse.ResultOneofCase.Error => throw new Exception(message.Error.ErrorMessage),
                _ => throw new ArgumentOutOfRangeException()
            };
        }
    }

    /// <summary>
    /// Shared by Push and Pull; copies the four counters from the protocol message into the report
    /// type.
    /// </summary>
    private Garrato.BlobStore.SyncReport CreateSyncReport(SyncOperationSuccess report)
    {
        return new Garrato.BlobStore.SyncReport()
        {
            TotalBytes = report.TotalBytes,
            BytesTransferred = report.BytesTransferred,
            TotalChunks = report.TotalChunks,
            ChunksTransferred = report.ChunksTransferred
        };
    }
}
