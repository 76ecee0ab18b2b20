/*
 * Exposes a blob store over gRPC with five calls: store an uploaded byte stream, stream a stored
 * blob back, report a blob's length, push a blob to a remote server, and relay a pull from that
 * server. Store feeds the uploaded bytes through a pipe into a chunker, whose output an Akka
 * stream persists; that stream yields the new blob id and deduplication counts. Fetch expands a
 * blob's top hash into leaf hashes and streams the chunk data. Push syncs chunks through a
 * dispatcher while reporting progress, then asks the server whether the blob exists before ref
 * counting and sending the top hash. Every call links its cancellation to both the client call and
 * host shutdown.
 */
using Akka.Actor;
using Akka.Streams;
using Akka.Streams.Dsl;
using Akka.Streams.IO;
using Grpc.Core;
using Garrato.BlobStore;
using Garrato.BlobStore.Configuration;
using Garrato.BlobStore.Cryptography;
using Garrato.BlobStore.DeDuplication;
using Garrato.BlobStore.Grpc;
using Garrato.BlobStore.Grpc.Common;
using Microsoft.Extensions.Hosting;
using Garrato.BlobStore.Streams;
using Garrato.BlobStore.Proto.Sync;
using Google.Protobuf;
using System.Threading;
using System.Threading.Channels;
using System.IO.Pipelines;
using Garrato.BlobStore.Persistence;
using LanvoTec.Services.DigitalPlaformClient;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using Garrato.BlobStore.Client;
using Status = Grpc.Core.Status;

#nullable enable
namespace Garrato.BlobStore.Client.Service.Grpc;

/// <summary>
/// gRPC service implementation; it keeps no per-call state, so every call builds its own
/// cancellation source, streams and reporters.
/// </summary>
public sealed class BlobStoreGrpcServer : Garrato.BlobStore.Grpc.BlobStore.BlobStoreBase
{
    /// <summary>
    /// Hosts the materializer that runs every Akka stream in this service.
    /// </summary>
    private readonly ActorSystem actorSystem;
    /// <summary>
    /// Source of the progress and report items that Pull relays.
    /// </summary>
    private readonly ISyncPullClient syncPullClient;
    private readonly IBlobStorePersistence blobStorePersistence;
    /// <summary>
    /// gRPC client for the remote server, used both inside the dispatcher and directly for the
    /// existence check.
    /// </summary>
    private readonly PushService.PushServiceClient pushClient;
    /// <summary>
    /// Its ApplicationStopping token cancels calls still running when the host shuts down.
    /// </summary>
    private readonly IHostApplicationLifetime hostApplicationLifetime;
    /// <summary>
    /// Only used to force a token refresh after Push or Pull fail.
    /// </summary>
    private readonly ILanvoTecClientService _lanvoTecClientService;
    /// <summary>
    /// Supplies optional batch sizes for Push; when unset, application constants are used.
    /// </summary>
    private readonly BlobStoreOptions blobStoreOptions;
    private readonly ILogger<BlobStoreGrpcServer> logger;

    public BlobStoreGrpcServer(
        ActorSystem actorSystem,
        ISyncPullClient syncPullClient,
        IBlobStorePersistence blobStorePersistence,
        PushService.PushServiceClient pushClient,
        IHostApplicationLifetime hostApplicationLifetime,
        ILanvoTecClientService lanvoTecClientService,
        BlobStoreOptions blobStoreOptions,
        IRefCountService refCountService,
        ILogger<BlobStoreGrpcServer> logger)
    {
        this.actorSystem = actorSystem;
        this.syncPullClient = syncPullClient;
        this.blobStorePersistence = blobStorePersistence;
        this.pushClient = pushClient;
        this.hostApplicationLifetime = hostApplicationLifetime;
        _lanvoTecClientService = lanvoTecClientService;
        this.blobStoreOptions = blobStoreOptions;
        this.logger = logger;
    }

    /// <summary>
    /// Returns the new blob id together with the deduplication counters that the store stream
    /// collected while it consumed the upload.
    /// </summary>
    public override async Task<StoreResponse> Store(IAsyncStreamReader<StoreRequest> requestStream, ServerCallContext context)
    {
        var correlationId = context.GetCorrelationId();

        using (logger.BeginScope(new Dictionary<string, object>
        {
            ["SyncCorrelationId"] = correlationId
        }))
        {
            logger.LogInformation("Store request received");
            // Cancelled when the client cancels the call or, through the registration below, when
            // the host begins stopping.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken);
            // Disposing the registration when the scope ends keeps a later shutdown from
            // cancelling a call that has already finished.
            await using var registration = hostApplicationLifetime.ApplicationStopping.Register(() => cts.Cancel());

            // A channel-backed source buffering 16 chunks, stored with up to 4 in parallel; the
            // tuple's first item goes to the chunker as its output, the second holds the counters
            // and the third completes with the blob id.
            var result = Source
                .Channel<ByteChunk>(bufferSize: 16)
                .StoreChunks(parallelization: 4, actorSystem.Materializer(), blobStorePersistence);

            // Back-pressure for the upload: writes pause once 65536 bytes are unread and resume
            // when the backlog drops to 32768, so a fast client cannot grow memory without bound.
            var pipe = new Pipe(new PipeOptions(pauseWriterThreshold: 65536, resumeWriterThreshold: 32768));
            var chunker = new Chunker(32736);
            // Started before the request loop so the pipe is drained while it fills; otherwise
            // writes would block at the pause threshold with no reader.
            var chunkerTask = chunker.ChunkAsync(result.Item1, pipe.Reader, cts.Token);

            await foreach (var request in requestStream.ReadAllAsync(cts.Token))
            {
                // Each message's bytes are copied into the pipe; the await also waits for the
                // chunker to catch up when the writer is paused.
                await pipe.Writer.WriteAsync(request.Data.Memory, cts.Token);
            }

            // Completing the writer tells the chunker no more bytes will come, so it can emit the
            // final partial chunk and finish.
            await pipe.Writer.CompleteAsync();

            await chunkerTask;

            // The id only becomes available after the chunker has finished feeding the stream,
            // which is why the chunker task is awaited first.
            var blobStoreId = await result.Item3;

            logger.LogInformation("Store request completed");

            // The counters are read only after the id task completes, when the stream has finished
            // processing every chunk.
            return new StoreResponse
            {
                BlobStoreId = blobStoreId.ToString(),
                DuplicatedBytes = result.Item2.DuplicatedBytes,
                DuplicatedChunks = result.Item2.DuplicatedChunks,
                StoredSize = result.Item2.StoredSize,
                StoredChunks = result.Item2.StoredChunks,
                TotalSize = result.Item2.TotalSize,
                TotalChunks = result.Item2.TotalChunks,
            };
        }
    }

    /// <summary>
    /// Streams a blob's content as a sequence of chunk messages, addressed either by blob id or
    /// directly by a top key and level.
    /// </summary>
    public override async Task Fetch(FetchRequest request, IServerStreamWriter<FetchResponse> responseStream, ServerCallContext context)
    {
        if (Guid.TryParse(request.BlobStoreId, out var blobStoreId))
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(request.BlobStoreId, nameof(request.BlobStoreId));
        }

        var correlationId = context.GetCorrelationId();

        using (logger.BeginScope(new Dictionary<string, object>
        {
            ["SyncCorrelationId"] = correlationId
        }))
        {
            logger.LogInformation("Fetch request received for blob store id {BlobStoreId}", blobStoreId);

            var cts = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken);
            await using var registration = hostApplicationLifetime.ApplicationStopping.Register(() => cts.Cancel());

            // A top key with its level addresses the tree directly, without a blob id.
            var result = string.IsNullOrEmpty(request.TopKey)
                ? await blobStorePersistence.GetBlobInformationAsync(blobStoreId, cts.Token)
                : new Persistence.BlobInformation(blobStoreId, request.TopKey, (short)request.TopLevel, 0);

            // A lookup failure becomes NotFound; with a top key the lookup is skipped and the blob
            // information is built locally with length 0.
            await result.Match(
                async blobInformation =>
                {
                    var encryptionProvider = new RijandelEncryptionProvider();

                    // Starts from the top hash at its level, expands it down to leaf hashes,
                    // fetches them in batches of 32, then flattens the batches back into single
                    // chunk buffers pulled by the loop below.
                    var stream = Source.Single(new ChunkInformation(blobInformation.Hash, blobInformation.Level, 0))
                        .RealiseLeafHashes(blobInformation.Level, blobStorePersistence, encryptionProvider)
                        .Select(x => x.Hash)
                        .Grouped(32)
                        .FetchChunks(blobStorePersistence, encryptionProvider)
                        .SelectMany(x => x)
                        .RunAsAsyncEnumerable(actorSystem.Materializer());

                    await foreach (var item in stream.WithCancellation(cts.Token))
                    {
                        var response = new FetchResponse
                        {
                            Data = UnsafeByteOperations.UnsafeWrap(item.Memory)
                        };

                        await responseStream.WriteAsync(response, cts.Token);
                        // Disposed only after the awaited write, because the message still
                        // referenced this buffer until then.
                        item.Dispose();
                    }

                    logger.LogInformation("Fetch request completed for blob store id {BlobStoreId}", blobStoreId);
                },
                _ =>
                {
                    throw new RpcException(new Status(StatusCode.NotFound, "Blob not found"));
                });
        }
    }

    /// <summary>
    /// Returns only the stored length; a missing blob produces NotFound.
    /// </summary>
    public override async Task<GetBlobInfoResponse> GetBlobInfo(GetBlobInfoRequest request, ServerCallContext context)
    {
        var cts = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken);
        await using var registration = hostApplicationLifetime.ApplicationStopping.Register(() => cts.Cancel());

        var blobStoreId = request.BlobStoreId.GetGuid(nameof(request));
        var result = await blobStorePersistence.GetBlobInformationAsync(blobStoreId, cts.Token);

        return result.Match(
            info => new GetBlobInfoResponse
            {
                BlobStoreId = request.BlobStoreId,
                Size = info.Length
            },
            _ =>
            {
                throw new RpcException(new Status(StatusCode.NotFound, "Blob not found"));
            });
    }

    /// <summary>
    /// Sends a locally stored blob to the remote server, streaming progress messages and ending
    /// with one success report.
    /// </summary>
    public override async Task Push(PushRequest request, IServerStreamWriter<PushResponse> responseStream, ServerCallContext context)
    {
        // Every exception from this body is logged, forces a token refresh and is rethrown as
        // Internal carrying the exception message.
        try
        {
            var correlationId = context.GetCorrelationId();
            using (logger.BeginScope(new Dictionary<string, object>
            {
                ["SyncCorrelationId"] = correlationId
            }))
            {
                var cts = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken);
                await using var registration = hostApplicationLifetime.ApplicationStopping.Register(() => cts.Cancel());

                var blobStoreId = request.BlobStoreId.GetGuid(nameof(request));
                logger.LogInformation("Push file with id {BlobStoreId} to the server", blobStoreId);
                var blobInformationResult = await blobStorePersistence.GetBlobInformationAsync(blobStoreId, cts.Token);
                var blobInformation = blobInformationResult.Match(
                    information => information,
                    _ =>
                    {
                        throw new RpcException(new Status(StatusCode.NotFound, "Blob not found"));
                    });
                var hash = blobInformation.Hash;
                var level = blobInformation.Level;
                var length = blobInformation.Length;

                var encryptionProvider = new RijandelEncryptionProvider();
                // Carries the remote push session for this correlation id; disposed asynchronously
                // when the method leaves.
                await using var dispatcher = new ClientSyncCallDispatcher(pushClient, correlationId, logger);

                // Opens the remote sync for this top hash before any chunks are sent.
                await dispatcher.InitiateAsync(hash, level, context.CancellationToken);

                var report = new SyncReport
                {
                    TotalBytes = length,
                };

                // Publishes the shared report to the response stream while the sync updates it.
                var progressReporter = new ProgressReporter(report);
                var progressTask = progressReporter.Start(responseStream, cts.Token);

                var options = new SyncFactoryOptions
                {
                    TransferChunkBatchSize = blobStoreOptions.TransferChunkBatchSize ?? ApplicationConstants.TransferChunkBatchSize,
                    ChunkExistenceBatchSize = blobStoreOptions.ChunkExistenceBatchSize ?? ApplicationConstants.ChunkExistenceBatchSize
                };
                var factory = new SyncFactory(blobStorePersistence, dispatcher, encryptionProvider, options, logger);
                // Runs the sync and discards its output, keeping both the kill switch and the
                // completion task so the stream can be aborted and awaited.
                var (killSwitch, task) = factory.Sync(hash, level, request.Force, report)
                    .ViaMaterialized(KillSwitches.Single<ChunkInformation>(), Keep.Right)
                    .ToMaterialized(Sink.Ignore<ChunkInformation>(), Keep.Both)
                    .Run(actorSystem.Materializer());

                // Cancellation aborts the stream through the kill switch, which makes the awaited
                // task fail.
                await using var _ = cts.Token.Register(() => killSwitch.Abort(new Exception("Operation aborted")));

                await task;
                progressReporter.Stop();
                progressReporter.Dispose();
                // Awaited before the final report is written, since a gRPC response stream does
                // not accept concurrent writes.
                await progressTask;

                logger.LogInformation("File with id {BlobStoreId} transferred: {@Report}", blobStoreId, report);

                logger.LogDebug("Checking if blob id {BlobStoreId} exists on the server", blobStoreId);
                var blobExistsOnServerRequest = new BlobExistsOnServerRequest
                {
                    BlobId = blobStoreId.ToString()
                };

                // Asked after the chunks are transferred; if the server already knows this blob
                // id, ref counting and the top hash are skipped.
                var blobExistsOnServerResponse = await pushClient
                    .BlobExistsOnServerAsync(blobExistsOnServerRequest, cancellationToken: cts.Token);

                if (blobExistsOnServerResponse.Exists)
                {
                    logger.LogInformation("Blob id {BlobStoreId} exists on the server. Skipping Top Hash transfer and ref counting",
                        blobStoreId);
                    await responseStream.WriteAsync(new PushResponse
                    {
                        SyncReport = new SyncOperationSuccess
                        {
                            TotalBytes = report.TotalBytes,
                            BytesTransferred = report.BytesTransferred,
                            TotalChunks = report.TotalChunks,
                            ChunksTransferred = report.ChunksTransferred
                        }
                    }, cts.Token);
                    return;
                }

                // Ref counting is started before the top hash, blob id and length are transferred.
                await dispatcher.InitiateRefCount(hash, level, context.CancellationToken);

                logger.LogDebug("Incrementing ref count for blob store id {BlobStoreId}", blobStoreId);
                await dispatcher.TransferTopHash(hash, level, blobStoreId, length, context.CancellationToken);

                await responseStream.WriteAsync(new PushResponse
                {
                    SyncReport = new SyncOperationSuccess
                    {
                        TotalBytes = report.TotalBytes,
                        BytesTransferred = report.BytesTransferred,
                        TotalChunks = report.TotalChunks,
                        ChunksTransferred = report.ChunksTransferred
                    }
                }, cts.Token);
            }
        }
        catch (Exception e)
        {
            await _lanvoTecClientService.GetToken(forceNewToken: true);
            logger.LogError(e, "An error occured while trying to push file");
            throw new RpcException(new Status(StatusCode.Internal, e.Message), e.Message);
        }
    }

    /// <summary>
    /// Relays a pull run by the sync client, turning each progress update and the final report into
    /// response messages.
    /// </summary>
    public override async Task Pull(PullRequest request, IServerStreamWriter<PullResponse> responseStream, ServerCallContext context)
    {
        var correlationId = context.GetCorrelationId();
        using (logger.BeginScope(new Dictionary<string, object>
        {
            ["SyncCorrelationId"] = correlationId
        }))
        {
            var blobStoreId = request.BlobStoreId.GetGuid(nameof(request));
            logger.LogInformation("Pull file with id {BlobStoreId} from the server", blobStoreId);

            var cts = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken);
            await using var registration = hostApplicationLifetime.ApplicationStopping.Register(() =>
            {
                logger.LogInformation("Pull for blob {BlobStoreId} cancelled by host application", blobStoreId);
                cts.Cancel();
            });

            try
            {
                await foreach (var x in syncPullClient.Pull(blobStoreId, request.Force, correlationId, cts.Token))
                {
                    // Each item is either a progress update, which carries byte counts only, or
                    // the final report, which also includes chunk counts.
                    var response = x.Match(
                        progress => new PullResponse
                        {
                            SyncProgress = new SyncOperationProgress
                            {
                                TotalBytes = progress.TotalBytes,
                                BytesTransferred = progress.BytesTransferred
                            }
                        },
                        syncReport => new PullResponse
                        {
                            SyncReport = new SyncOperationSuccess
                            {
                                TotalBytes = syncReport.TotalBytes,
                                BytesTransferred = syncReport.BytesTransferred,
                                TotalChunks = syncReport.TotalChunks,
                                ChunksTransferred = syncReport.ChunksTransferred
                            }
                        });

                    await responseStream.WriteAsync(response);
                }

                logger.LogInformation("Pull file with id {BlobStoreId} completed", blobStoreId);
            }
            catch (RpcException e) when (e.Status.StatusCode == StatusCode.Cancelled)
            {
                logger.LogWarning("Pull file with id {BlobStoreId} cancelled", blobStoreId);
                throw new RpcException(new Status(StatusCode.Cancelled, "Operation cancelled"), "Operation cancelled");
            }
            catch (TopKeyNotFoundException e)
            {
                logger.LogWarning("Pull file with id {BlobStoreId} failed --> Cancelled", blobStoreId);
                throw new RpcException(new Status(StatusCode.Internal, e.Message), e.Message);
            }
            catch (Exception e)
            {
                // Any other failure forces a token refresh before it is reported as Internal.
                await _lanvoTecClientService.GetToken(forceNewToken: true);
                logger.LogError(e, "Pull file with id {BlobStoreId} failed", blobStoreId);
                throw new RpcException(new Status(StatusCode.Internal, e.Message), e.Message);
            }
        }
    }
}
