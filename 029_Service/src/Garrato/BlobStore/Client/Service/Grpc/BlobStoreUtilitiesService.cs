/*
 * Serves a gRPC utilities API over the local blob store. It streams stored blob records and
 * streams the chunk information that RealiseAllHashes yields from a blob's top hash. It also
 * checks that this local chunk set matches the one a remote pull service reports. Each call links
 * its request cancellation with host shutdown. ListChunks bridges the Akka.Streams graph to the
 * response stream through a bounded channel, while VerifyBlob collects the graph's output into a
 * set.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading.Channels;
using Akka.Actor;
using Akka.Streams;
using Akka.Streams.Dsl;
using Akka.Streams.Util;
using Garrato.BlobStore.Cryptography;
using Garrato.BlobStore.Persistence;
using Garrato.BlobStore.Proto.Sync;
using Garrato.BlobStore.ProgressReporting;
using Garrato.BlobStore.Streams;
using Garrato.BlobStore.Utilities.Proto;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.Extensions.Hosting;
using OneOf.Types;

namespace Garrato.BlobStore.Client.Service.Grpc;

[SuppressMessage("Minor Code Smell", "S101:Types should be named in PascalCase")]
public sealed class BlobStoreUtilitiesService(
    IBlobStorePersistence blobStorePersistence,
    IHostApplicationLifetime hostApplicationLifetime,
    PullService.PullServiceClient pullServiceClient,
    ActorSystem actorSystem)
    : Utilities.Proto.BlobStoreUtilitiesService.BlobStoreUtilitiesServiceBase
{
    private readonly IBlobStorePersistence _blobStorePersistence = blobStorePersistence;
    private readonly IHostApplicationLifetime _hostApplicationLifetime = hostApplicationLifetime;
    private readonly PullService.PullServiceClient _pullServiceClient = pullServiceClient;
    private readonly ActorSystem _actorSystem = actorSystem;

    public override async Task ListBlobs(
        ListBlobsRequest request,
        IServerStreamWriter<ListBlobsResponse> responseStream,
        ServerCallContext context)
    {
        // The linked source fires on client cancellation or, through the registration below, when
        // the host begins stopping.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken);
        await using var registration = _hostApplicationLifetime.ApplicationStopping.Register(() => cts.Cancel());

        await foreach (var x in _blobStorePersistence.ListBlobs(request.Count).WithCancellation(cts.Token))
        {
            await responseStream.WriteAsync(new ListBlobsResponse
            {
                BlobId = x.BlobId,
                BlobKey = x.BlobKey,
                BlobLevel = x.BlobLevel,
                LastAccessTime = Timestamp.FromDateTimeOffset(x.LastAccessTime),
                DeleteTime = x.DeleteTime != null ? Timestamp.FromDateTimeOffset(x.DeleteTime.Value): null,
                AssumedLength = x.AssumedLength
            }, cts.Token);
        }
    }

    public override async Task ListChunks(
        ListChunksRequest request,
        IServerStreamWriter<ListChunksResponse> responseStream,
        ServerCallContext context)
    {
        if (Guid.TryParse(request.BlobId, out var blobId))
            ArgumentException.ThrowIfNullOrWhiteSpace(request.BlobId);

        var cts = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken);
        await using var registration = _hostApplicationLifetime.ApplicationStopping.Register(() => cts.Cancel());

        // A top key with its level addresses the tree directly, without a blob id.
        var blobInformationResult = string.IsNullOrEmpty(request.TopKey)
            ? await _blobStorePersistence.GetBlobInformationAsync(blobId, cts.Token)
            : new Persistence.BlobInformation(blobId, request.TopKey, (short)request.TopLevel, 0);
        // A not-found lookup result is turned into TopKeyNotFoundException rather than an empty
        // response.
        var blobInformation = blobInformationResult.Match(
            blobInformation => blobInformation,
            _ => throw new TopKeyNotFoundException()
            );

        // The stream starts from this single top-level entry built from the blob's hash and level.
        var hashSource = Source.Single(new BlobStore.ChunkInformation(
            blobInformation.Hash,
            blobInformation.Level,
            -1 // raw length is not interesting in this context
            ));

        // Capacity 16 applies backpressure: once 16 items wait unsent, the stream's writes pause
        // until WriteToGrpc reads more.
        var channel = Channel.CreateBounded<ChunkInformation>(16);
        var grpcTask = WriteToGrpc(channel.Reader, responseStream, cts.Token);
        // If the gRPC writer faults or is canceled, completing the channel keeps the producer from
        // blocking on a full channel. A canceled task has no exception, so the channel then
        // completes without error.
        _ = grpcTask.ContinueWith(
            t => channel.Writer.TryComplete(t.Exception),
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion,
            TaskScheduler.Default);
        // The graph runs unawaited and Keep.None returns nothing. Its outcome reaches the caller
        // only through the channel, which the owning sink completes.
        hashSource.RealiseAllHashes(blobInformation.Level, _blobStorePersistence, new RijandelEncryptionProvider())
            .ToMaterialized(
                Sink.FromWriter(channel.Writer, true),
                Keep.None
                )
            .Run(_actorSystem.Materializer());

        // The call finishes when the reader has drained a completed channel, or throws if the
        // channel was completed with an error.
        await grpcTask;
    }

    public override async Task<VerifyBlobResponse> VerifyBlob(
        VerifyBlobRequest request,
        ServerCallContext context)
    {
        if (Guid.TryParse(request.BlobId, out var blobStoreId))
            ArgumentException.ThrowIfNullOrWhiteSpace(request.BlobId);

        var cts = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken);
        await using var registration = _hostApplicationLifetime.ApplicationStopping.Register(() => cts.Cancel());

        // The local and remote sets are gathered one after the other, each awaited before the next
        // starts.
        var localChunksTask = GetLocalChunks(blobStoreId, cts);
        var localChunks = await localChunksTask;

        var remoteChunksTask = GetRemoteChunks(request, cts);
        var remoteChunks = await remoteChunksTask;

        // Order and duplicates do not matter: local {a, b} against remote {b, a} verifies, while
        // remote {a} alone does not.
        return localChunks.SetEquals(remoteChunks)
            ? new VerifyBlobResponse {Verified = true}
            : new VerifyBlobResponse {Verified = false};
    }

    /// <summary>
    /// Streams the pull service's chunk records for the request's blob id and turns them into a
    /// set.
    /// </summary>
    private async Task<HashSet<ChunkInformation>> GetRemoteChunks(VerifyBlobRequest request, CancellationTokenSource cts)
    {
        using var responseStream = _pullServiceClient.ListRemoteBlobChunkInfo(
            new ListRemoteBlobChunkInfoRequest { BlobId = request.BlobId });

        IEnumerable<ChunkInformation> remoteChunkInformation = await responseStream.ResponseStream.ReadAllAsync(cts.Token)
            .Select(r => new ChunkInformation(
                r.Hash,
                (short)r.Level,
                r.Length))
            .ToListAsync(cts.Token);

        // DistinctBy keeps the first record per hash: hash h arriving at level 0 then level 1
        // leaves only the level 0 record.
        var remoteChunks = remoteChunkInformation.DistinctBy(chunk => chunk.Hash).ToHashSet(new ChunkInformationEqualityComparer());
        return remoteChunks;
    }

    /// <summary>
    /// Looks the blob up by id and expands its top hash with the same graph as ListChunks. It then
    /// deduplicates the result like the remote side.
    /// </summary>
    private async Task<HashSet<ChunkInformation>> GetLocalChunks(Guid blobStoreId, CancellationTokenSource cts)
    {
        var result = await _blobStorePersistence.GetBlobInformationAsync(blobStoreId, cts.Token);
        var blobInformation = result.Match(
            blobInformation => blobInformation,
            _ => throw new TopKeyNotFoundException()
            );

        var hashSource = Source.Single(new BlobStore.ChunkInformation(
            blobInformation.Hash,
            blobInformation.Level,
            -1 // raw length is not interesting in this context
            ));

        IList<ChunkInformation> localChunkInformation = await hashSource.RealiseAllHashes(
            blobInformation.Level,
            _blobStorePersistence,
            new RijandelEncryptionProvider())
            .RunAsAsyncEnumerable(_actorSystem.Materializer()).ToListAsync(cts.Token);

        var localChunks = localChunkInformation.DistinctBy(chunk => chunk.Hash).ToHashSet(new ChunkInformationEqualityComparer());
        return localChunks;

    }

    /// <summary>
    /// Copies channel items to the response stream until the channel completes. A channel completed
    /// with an exception makes the loop rethrow it.
    /// </summary>
    private async Task WriteToGrpc(
        ChannelReader<ChunkInformation> reader,
        IServerStreamWriter<ListChunksResponse> responseStream,
        CancellationToken cancellationToken)
    {
        await foreach (var i in reader.ReadAllAsync(cancellationToken))
        {
            // Each write is awaited before the next read, keeping a single pending write on the
            // stream as gRPC requires.
            await responseStream.WriteAsync(
                new ListChunksResponse { Hash = i.Hash, Level = i.Level, Length = i.Length},
                cancellationToken);
        }
    }
}
