/*
 * Drives the client side of a duplex Push gRPC call as a strict request-reply exchange. The call
 * opens in the constructor with a correlation id header. Each operation takes the semaphore,
 * writes one SyncDestination message, reads its reply (or several for ref counting) and releases
 * the semaphore, so replies never interleave between concurrent callers. Failures are logged and
 * rethrown, except during disposal, which completes the request stream once any exchange in
 * progress has finished.
 */
using Garrato.BlobStore.Client;
using Garrato.BlobStore.Proto.Sync;
using Google.Protobuf;
using Grpc.Core;
using Microsoft.Extensions.Logging;

namespace Garrato.BlobStore.Client.Service.Grpc;

public sealed class ClientSyncCallDispatcher : ISyncCallDispatcher, IAsyncDisposable
{
    private readonly ILogger _logger;
    /// <summary>
    /// Both streams belong to the single call opened in the constructor and are shared by every
    /// operation.
    /// </summary>
    private readonly IClientStreamWriter<SyncDestination> _requestStream;
    private readonly IAsyncStreamReader<SyncSource> _responseStream;

    // This is a semaphore because the protocol is full duplex, but there is only one responder "per" requester.
    // While both sides can write when they want to, they should respond to each request to keep the synchronization
    private readonly SemaphoreSlim _semaphore = new(1,1);

    public ClientSyncCallDispatcher(
        PushService.PushServiceClient client,
        Guid correlationId,
        ILogger logger)
    {
        _logger = logger;
        // The call starts here, so constructing the dispatcher already opens the stream to the
        // server.
        var call = client.Push(new Metadata
        {
            { "X-Correlation-Id", correlationId.ToString() },
        });
        _requestStream = call.RequestStream;
        _responseStream = call.ResponseStream;
    }

    public async Task InitiateAsync(string hash, int level, CancellationToken cancellationToken)
    {
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            var request = new SyncDestination
            {
                Initiate = new InitiateResponse
                {
                    TopHash = hash,
                    TopLevel = level
                }
            };
            await _requestStream.WriteAsync(request, cancellationToken);
            // Consumes one reply of any kind so the next exchange reads its own reply.
            await _responseStream.MoveNext(cancellationToken);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"{nameof(InitiateAsync)}: {hash}, {level}");
            throw;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public async Task<string[]> ChunkExistsAsync(IEnumerable<string> hashes, CancellationToken cancellationToken)
    {
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            var checkChunkExistenceRequest = new CheckChunkExistenceRequest();
            // The hash sequence is enumerated once here, when the request is built.
            checkChunkExistenceRequest.Hashes.AddRange(hashes);
            var request = new SyncDestination { CheckChunkExistence = checkChunkExistenceRequest };

            await _requestStream.WriteAsync(request, cancellationToken);

            await _responseStream.MoveNext(cancellationToken);
            // A reply of any other kind is treated as a protocol error and, like any failure,
            // logged and rethrown.
            if (_responseStream.Current.MessageCase != SyncSource.MessageOneofCase.CheckChunkExistence)
                throw new InvalidOperationException("Unexpected response");

            // Returns the hashes listed by the other side, copied into a new array.
            return _responseStream.Current.CheckChunkExistence.Hashes.ToArray();
        }
        catch (Exception e)
        {
            _logger.LogError(e, nameof(ChunkExistsAsync));
            throw;
        }
        finally
        {
            _semaphore.Release();
        }
    }
    public async Task<IEnumerable<ByteChunk>> TransferChunks(IEnumerable<ByteChunk> chunks, CancellationToken cancellationToken)
    {
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            var transferChunkRequest = new TransferChunkRequest();
            // UnsafeWrap shares each chunk's memory instead of copying it, so the buffers must
            // stay unchanged until WriteAsync has sent the message.
            transferChunkRequest.Items.AddRange(chunks.Select(i => new TransferChunkItem
            {
                Key = i.ChunkInformation.Hash,
                Data = UnsafeByteOperations.UnsafeWrap(i.Data.Memory),
                RawLength = i.ChunkInformation.Length
            }));
            var request = new SyncDestination { TransferChunks = transferChunkRequest };

            await _requestStream.WriteAsync(request, cancellationToken);

            await _responseStream.MoveNext(cancellationToken);
            if (_responseStream.Current.MessageCase != SyncSource.MessageOneofCase.TransferChunks)
                throw new InvalidOperationException("Unexpected response");

            // The input sequence is returned as is once the matching acknowledgement arrives.
            return chunks;
        }
        catch (Exception e)
        {
            _logger.LogError(e, nameof(TransferChunks));
            throw;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public async Task TransferTopHash(string hash, int level, Guid blobStoreId, long length, CancellationToken cancellationToken)
    {
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            // The blob id is sent in the "N" format, 32 hex digits without hyphens, so
            // 0f8fad5b-d9cb-469f-a165-70867728950e becomes 0f8fad5bd9cb469fa16570867728950e.
            var request = new SyncDestination
            {
                SetTopHash = new SetTopHashRequest
                {
                    Key = hash,
                    Level = level,
                    BlobStoreId = blobStoreId.ToString("N"),
                    Length = length
                }
            };
            await _requestStream.WriteAsync(request, cancellationToken);

            // One reply is consumed regardless of its kind, keeping the exchange paired.
            await _responseStream.MoveNext(cancellationToken);
        }
        catch (Exception e)
        {
            _logger.LogError(e, nameof(TransferTopHash));
            throw;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public async Task InitiateRefCount(string topHash, int topLevel, CancellationToken cancellationToken)
    {
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            var request = new SyncDestination
            {
                InitiateRefCount = new RefCountRequest
                {
                    TopHash = topHash,
                    TopLevel = topLevel,
                }
            };
            await _requestStream.WriteAsync(request, cancellationToken);

            // Keeps reading while the other side sends keep-alive replies. For example, two
            // keep-alives then a final reply means three reads, returning after the third.
            do
            {
                await _responseStream.MoveNext(cancellationToken);
                // Any message that is not a ref-count reply breaks the exchange and throws.
                if (_responseStream.Current.MessageCase is not SyncSource.MessageOneofCase.RefCountReply)
                    throw new InvalidOperationException("Unexpected response");
            }
            while (_responseStream.Current.RefCountReply.IsKeepAlive);
        }
        catch (Exception e)
        {
            _logger.LogError(e, nameof(InitiateRefCount));
            throw;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Waiting without a token lets an exchange in progress finish before the request stream is
        // closed.
        await _semaphore.WaitAsync(CancellationToken.None);
        try
        {
            // Completing the request stream tells the server that no more messages follow.
            await _requestStream.CompleteAsync();
        }
        catch (Exception e)
        {
            // Errors are logged but not rethrown, so disposal itself does not fail.
            _logger.LogError(e, nameof(DisposeAsync));
        }
        finally
        {
            _semaphore.Release();
        }
    }
}
