/*
 * Runs the client side of a duplex gRPC pull: Pull opens the call, sends an initiate request, then
 * answers each server message by calling the injected callback handlers and writing a matching
 * reply. It yields progress pairs and a final report to the caller. Two values live across
 * messages: the root chunk from the Initiate message, which the later ref-count step needs, and a
 * running count of received payload bytes. While the ref count is being adjusted, a background
 * loop sends keep-alive replies on the same request stream, then one closing reply.
 */
using Garrato.BlobStore;
using Garrato.BlobStore.Proto.Sync;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace Garrato.BlobStore.Client;

public sealed class GrpcBlobStoreSyncPullClient : ISyncPullClient
{
    private readonly PullService.PullServiceClient pullClient;
    private readonly IPullClientCallbackHandlers pullClientCallbackHandlers;
    private readonly ILogger<GrpcBlobStoreSyncPullClient> logger;

    public GrpcBlobStoreSyncPullClient(PullService.PullServiceClient pullServiceClient, IPullClientCallbackHandlers pullClientCallbackHandlers, ILogger<GrpcBlobStoreSyncPullClient> logger)
    {
        this.pullClient = pullServiceClient;
        this.pullClientCallbackHandlers = pullClientCallbackHandlers;
        this.logger = logger;
    }

    /// <summary>
    /// Async iterator, so nothing is sent until the caller starts enumerating; a token passed
    /// through WithCancellation arrives here. The loop ends after a Done message or when the server
    /// closes its stream.
    /// </summary>
    public async IAsyncEnumerable<SyncReturnValues> Pull(Guid blobStoreId, bool force, Guid correlationId, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Only feeds the debug log; integer division means 2500 bytes shows as 2 kB.
        ulong dataTransferred = 0;
        var metadata = new global::Grpc.Core.Metadata { { "X-Correlation-Id", correlationId.ToString() } };
        // The deadline is six hours from the call's start in UTC; disposal at the end of
        // enumeration tears the call down.
        using var serverStream = pullClient.Pull(metadata, DateTime.UtcNow.AddHours(6));
        ChunkInformation? rootChunkInformation = default;
        bool isFinished = false;
        // The server is expected to answer this first message with Initiate, which fills
        // rootChunkInformation.
        await serverStream.RequestStream.WriteAsync(new SyncSource() { Initiate = new InitiateRequest { BlobStoreId = blobStoreId.ToString(), ForcePull = force } }, cancellationToken);

        await foreach (var pullStream in serverStream.ResponseStream.ReadAllAsync(cancellationToken))
        {
            switch (pullStream.MessageCase)
            {
                case SyncDestination.MessageOneofCase.Initiate:
                    {
                        rootChunkInformation = new ChunkInformation(pullStream.Initiate.TopHash, (short)pullStream.Initiate.TopLevel, 0);
                        break;
                    }
                case SyncDestination.MessageOneofCase.Progress:
                    {
                        logger.LogDebug($"Transfered {dataTransferred / 1000} kB, progress {pullStream.Progress.BytesTransferred / 1000} kB of {pullStream.Progress.TotalBytes / 1000} kB");
                        // Yields total bytes first, then bytes transferred so far, as reported by
                        // the server rather than counted here.
                        yield return (pullStream.Progress.TotalBytes, pullStream.Progress.BytesTransferred);
                        break;
                    }
                default:
                    // Created for every remaining message type but only filled and sent in the
                    // CheckChunkExistence case.
                    var response = new CheckChunkExistenceResponse();
                    switch (pullStream.MessageCase)
                    {
                        case SyncDestination.MessageOneofCase.CheckChunkExistence:
                            {
                                var existing = pullStream.CheckChunkExistence.Hashes.ToArray();
                                // The handler's async sequence is fully buffered before the reply
                                // is written, so exactly one reply goes back per request.
                                response.Hashes.AddRange(await pullClientCallbackHandlers.CheckChunkExistence(existing, cancellationToken).ToListAsync(cancellationToken));
                                await serverStream.RequestStream.WriteAsync(new SyncSource() { CheckChunkExistence = response }, cancellationToken);
                                break;
                            }
                        case SyncDestination.MessageOneofCase.TransferChunks:
                            {
                                var chunks = pullStream.TransferChunks.Items.Select(i =>
                                {
                                    // The rented block can be larger than asked for, so
                                    // MemoryBuffer is given the exact payload length; the copy
                                    // detaches the data from the gRPC message buffer.
                                    var owner = MemoryPool<byte>.Shared.Rent(i.Data.Memory.Length);
                                    i.Data.Memory.CopyTo(owner.Memory);
                                    var memoryBuffer = new MemoryBuffer(owner, i.Data.Memory.Length);
                                    dataTransferred += (ulong)i.Data.Memory.Length;

                                    return new ByteChunk(memoryBuffer, new Garrato.BlobStore.ChunkInformation(i.Key, -1, i.RawLength));
                                })
                                    .ToList();
                                await pullClientCallbackHandlers.TransferChunks(chunks, cancellationToken);
                                // Disposal returns the pooled memory right after the handler
                                // finishes, so the handler must not keep references to chunk data.
                                foreach (var chunk in chunks)
                                {
                                    chunk.Dispose();
                                }
                                await serverStream.RequestStream.WriteAsync(new SyncSource { TransferChunks = new TransferChunkResponse() }, cancellationToken);
                                break;
                            }
                        case SyncDestination.MessageOneofCase.InitiateRefCount:
                            {
                                // Requires an Initiate message earlier in the stream; without it
                                // the pull fails here.
                                if (rootChunkInformation == null)
                                {
                                    throw new InvalidOperationException("Top chunk is not set");
                                }

                                // The linked source stops the keep-alive loop either when the
                                // caller cancels or when the ref-count step below finishes.
                                var keepAliveCancel = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                                var keepAliveTask = KeepResponseStreamAlive(serverStream.RequestStream, keepAliveCancel.Token);
                                {
                                    // The failure is held rather than thrown at once so the
                                    // keep-alive loop can be stopped and its closing reply sent
                                    // before the error propagates.
                                    object? exceptionDuringRefCount = null;

                                    try
                                    {
                                        // Increments the reference count of the root chunk by one.
                                        await pullClientCallbackHandlers.AdjustRefCount(rootChunkInformation.Value, 1, cancellationToken);
                                    }
                                    catch (Exception ex)
                                    {
                                        exceptionDuringRefCount = ex;
                                    }

                                    keepAliveCancel.Cancel();
                                    try
                                    {
                                        // Keep-alive errors are swallowed so they cannot hide the
                                        // outcome of the ref-count call.
                                        await keepAliveTask;
                                    }
                                    catch
                                    {
                                        // Ignore
                                    }
                                    if (exceptionDuringRefCount != null)
                                    {
                                        // Rethrowing through ExceptionDispatchInfo keeps the
                                        // original stack trace.
                                        ExceptionDispatchInfo.Capture((Exception)exceptionDuringRefCount).Throw();
                                    }
                                }
                                break;
                            }
                        case SyncDestination.MessageOneofCase.SetTopHash:
                            {
                                // Guid.Parse throws a FormatException if the server sends a
                                // malformed store id.
                                await pullClientCallbackHandlers.SetTopHash(pullStream.SetTopHash.Key, (short)pullStream.SetTopHash.Level, pullStream.SetTopHash.Length, Guid.Parse(pullStream.SetTopHash.BlobStoreId), cancellationToken);
                                await serverStream.RequestStream.WriteAsync(new SyncSource() { SetTopHash = new SetTopHashResponse() }, cancellationToken);
                                break;
                            }
                        case SyncDestination.MessageOneofCase.Done:
                            {
                                var ret = new SyncReport { BytesTransferred = pullStream.Done.BytesTransferred, TotalBytes = pullStream.Done.TotalBytes, ChunksTransferred = pullStream.Done.ChunksTransferred, TotalChunks = pullStream.Done.TotalChunks };
                                await serverStream.RequestStream.WriteAsync(new SyncSource() { DoneResponse = new DoneResponse() }, cancellationToken);
                                // The report is yielded only after the Done acknowledgement has
                                // been written.
                                yield return ret;
                                isFinished = true;
                                break;
                            }
                        // Unrecognised message types get no reply and the loop reads on.
                        default:
                            break;
                    }
                    break;
            }

            // Leaves right after Done instead of waiting for the server to end its stream.
            if (isFinished)
            {
                break;
            }
        }

        // Half-closes the request side.
        await serverStream.RequestStream.CompleteAsync();
    }

    /// <summary>
    /// Sends a keep-alive reply every 15 seconds until cancelled, then one reply with IsKeepAlive
    /// false. For example, an adjustment lasting 40 seconds produces keep-alives at about 15 and 30
    /// seconds, then the closing reply near 40.
    /// </summary>
    private async Task KeepResponseStreamAlive(IClientStreamWriter<SyncSource> rs, CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Cancellation during the delay surfaces as TaskCanceledException, which the catch
                // below treats as normal termination.
                await Task.Delay(TimeSpan.FromSeconds(15), cancellationToken);
                await SendReplyMessage(true, rs, cancellationToken);
            }
        }
        catch (TaskCanceledException)
        {
        }
        finally
        {
            // Uses no token so an already-cancelled token cannot stop the closing reply that marks
            // the end of the ref-count phase.
            await SendReplyMessage(false, rs, CancellationToken.None);
        }
    }

    /// <summary>
    /// Wraps the flag in a RefCountReply message and writes it to the request stream.
    /// </summary>
    private async Task SendReplyMessage(bool isKeepAlive, IClientStreamWriter<SyncSource> rs, CancellationToken cancellationToken)
    {
        {
            var ret = new SyncSource
            {
                RefCountReply = new RefCountReply
                {
                    IsKeepAlive = isKeepAlive
                }
            };

            await rs.WriteAsync(ret, cancellationToken);
        }
    }
}
