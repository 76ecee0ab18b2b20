// Stand-in for the upstream blob store server (see Program.cs): the sync services, written from their callers
// in 029 (ClientSyncCallDispatcher, BlobStoreGrpcServer.Push, BlobStoreUtilitiesService.VerifyBlob) and 002
// (GrpcBlobStoreSyncPullClient). Each exchange is one request and one reply, as those callers expect.
using Akka.Actor;
using Akka.Streams;
using Akka.Streams.Dsl;
using Garrato.BlobStore;
using Garrato.BlobStore.Client;
using Garrato.BlobStore.Client.Service.Grpc;
using Garrato.BlobStore.Cryptography;
using Garrato.BlobStore.Persistence;
using Garrato.BlobStore.Proto.Sync;
using Garrato.BlobStore.Streams;
using Google.Protobuf;
using Grpc.Core;
using Status = Grpc.Core.Status;

namespace BlobStoreUpstream;

/// <summary>Receives a push: answers each SyncDestination request with its SyncSource reply.</summary>
public sealed class UpstreamPushService(IPullClientCallbackHandlers handlers, IBlobStorePersistence persistence)
    : PushService.PushServiceBase
{
    public override async Task Push(IAsyncStreamReader<SyncDestination> requestStream,
        IServerStreamWriter<SyncSource> responseStream, ServerCallContext context)
    {
        var root = ChunkInformation.Empty;
        await foreach (var request in requestStream.ReadAllAsync(context.CancellationToken))
        {
            var ct = context.CancellationToken;
            var reply = new SyncSource();
            switch (request.MessageCase)
            {
                case SyncDestination.MessageOneofCase.Initiate:
                    root = new ChunkInformation(request.Initiate.TopHash, (short)request.Initiate.TopLevel);
                    reply.Initiate = new InitiateRequest();
                    break;
                case SyncDestination.MessageOneofCase.CheckChunkExistence:
                    reply.CheckChunkExistence = new CheckChunkExistenceResponse();
                    reply.CheckChunkExistence.Hashes.AddRange(await handlers
                        .CheckChunkExistence(request.CheckChunkExistence.Hashes.ToArray(), ct).ToListAsync(ct));
                    break;
                case SyncDestination.MessageOneofCase.TransferChunks:
                    var chunks = request.TransferChunks.Items.Select(i => new ByteChunk(
                        ByteChunk.Create(i.Data.Span, i.Key, -1).Data, new ChunkInformation(i.Key, -1, i.RawLength))).ToList();
                    await handlers.TransferChunks(chunks, ct);
                    chunks.ForEach(c => c.Dispose());
                    reply.TransferChunks = new TransferChunkResponse();
                    break;
                case SyncDestination.MessageOneofCase.InitiateRefCount:
                    await handlers.AdjustRefCount(root, 1, ct);
                    reply.RefCountReply = new RefCountReply { IsKeepAlive = false };
                    break;
                case SyncDestination.MessageOneofCase.SetTopHash:
                    var top = request.SetTopHash;
                    await handlers.SetTopHash(top.Key, (short)top.Level, top.Length, Guid.Parse(top.BlobStoreId), ct);
                    reply.SetTopHash = new SetTopHashResponse();
                    break;
                default:
                    continue;
            }

            await responseStream.WriteAsync(reply, ct);
        }
    }

    public override async Task<BlobExistsOnServerResponse> BlobExistsOnServer(BlobExistsOnServerRequest request,
        ServerCallContext context)
    {
        var info = await persistence.GetBlobInformationAsync(Guid.Parse(request.BlobId), context.CancellationToken);
        return new BlobExistsOnServerResponse { Exists = info.IsT0 };
    }
}

/// <summary>Serves a pull: drives the caller through the same SyncFactory walk that 029 runs for a push.</summary>
public sealed class UpstreamPullService(IBlobStorePersistence persistence, ActorSystem actorSystem,
    ILogger<UpstreamPullService> logger) : PullService.PullServiceBase
{
    public override async Task Pull(IAsyncStreamReader<SyncSource> requestStream,
        IServerStreamWriter<SyncDestination> responseStream, ServerCallContext context)
    {
        var ct = context.CancellationToken;
        if (!await requestStream.MoveNext(ct) || requestStream.Current.MessageCase != SyncSource.MessageOneofCase.Initiate)
            throw new RpcException(new Status(StatusCode.InvalidArgument, "Initiate expected"));
        var initiate = requestStream.Current.Initiate;
        var blobId = Guid.Parse(initiate.BlobStoreId);
        var blob = await GetBlob(blobId, ct);

        await responseStream.WriteAsync(new SyncDestination
            { Initiate = new InitiateResponse { TopHash = blob.Hash, TopLevel = blob.Level } }, ct);

        var dispatcher = new ServerSyncCallDispatcher(requestStream, responseStream);
        var report = new SyncReport { TotalBytes = blob.Length };
        await new SyncFactory(persistence, dispatcher, new RijandelEncryptionProvider(), new SyncFactoryOptions(), logger)
            .Sync(blob.Hash, blob.Level, initiate.ForcePull, report)
            .RunWith(Sink.Ignore<ChunkInformation>(), actorSystem.Materializer());
        await dispatcher.InitiateRefCount(blob.Hash, blob.Level, ct);
        await dispatcher.TransferTopHash(blob.Hash, blob.Level, blobId, blob.Length, ct);
        await dispatcher.Send(new SyncDestination
        {
            Done = new Done
            {
                TotalBytes = report.TotalBytes, BytesTransferred = report.BytesTransferred,
                TotalChunks = report.TotalChunks, ChunksTransferred = report.ChunksTransferred
            }
        }, ct);
    }

    public override async Task ListRemoteBlobChunkInfo(ListRemoteBlobChunkInfoRequest request,
        IServerStreamWriter<ListRemoteBlobChunkInfoResponse> responseStream, ServerCallContext context)
    {
        var blob = await GetBlob(Guid.Parse(request.BlobId), context.CancellationToken);
        var chunks = Source.Single(new ChunkInformation(blob.Hash, blob.Level, -1))
            .RealiseAllHashes(blob.Level, persistence, new RijandelEncryptionProvider())
            .RunAsAsyncEnumerable(actorSystem.Materializer());
        await foreach (var chunk in chunks)
            await responseStream.WriteAsync(new ListRemoteBlobChunkInfoResponse
                { Hash = chunk.Hash, Level = chunk.Level, Length = chunk.Length });
    }

    private async Task<Garrato.BlobStore.Persistence.BlobInformation> GetBlob(Guid blobId, CancellationToken ct) =>
        (await persistence.GetBlobInformationAsync(blobId, ct)).Match(
            blob => blob, _ => throw new RpcException(new Status(StatusCode.NotFound, "Blob not found")));
}

/// <summary>The server side of a pull: writes each request and reads the puller's reply.</summary>
internal sealed class ServerSyncCallDispatcher(IAsyncStreamReader<SyncSource> replies,
    IServerStreamWriter<SyncDestination> requests) : ISyncCallDispatcher
{
    // The walk runs its levels concurrently, so one exchange at a time holds the call.
    private readonly SemaphoreSlim _exchange = new(1, 1);

    public async Task<SyncSource> Send(SyncDestination request, CancellationToken cancellationToken)
    {
        await _exchange.WaitAsync(cancellationToken);
        try
        {
            await requests.WriteAsync(request, cancellationToken);
            if (!await replies.MoveNext(cancellationToken))
                throw new InvalidOperationException("The puller closed the call");
            return replies.Current;
        }
        finally
        {
            _exchange.Release();
        }
    }

    public async Task<string[]> ChunkExistsAsync(IEnumerable<string> hashes, CancellationToken cancellationToken)
    {
        var request = new CheckChunkExistenceRequest();
        request.Hashes.AddRange(hashes);
        var reply = await Send(new SyncDestination { CheckChunkExistence = request }, cancellationToken);
        return reply.CheckChunkExistence.Hashes.ToArray();
    }

    public async Task<IEnumerable<ByteChunk>> TransferChunks(IEnumerable<ByteChunk> chunks, CancellationToken cancellationToken)
    {
        var request = new TransferChunkRequest();
        request.Items.AddRange(chunks.Select(c => new TransferChunkItem
            { Key = c.ChunkInformation.Hash, Data = UnsafeByteOperations.UnsafeWrap(c.Data.Memory), RawLength = c.ChunkInformation.Length }));
        await Send(new SyncDestination { TransferChunks = request }, cancellationToken);
        return chunks;
    }

    public Task TransferTopHash(string hash, int level, Guid blobStoreId, long length, CancellationToken cancellationToken) =>
        Send(new SyncDestination { SetTopHash = new SetTopHashRequest
            { Key = hash, Level = level, BlobStoreId = blobStoreId.ToString(), Length = length } }, cancellationToken);

    public async Task InitiateRefCount(string topHash, int topLevel, CancellationToken cancellationToken)
    {
        // The puller answers with keep-alives while it counts, then with a final RefCountReply.
        var reply = await Send(new SyncDestination { InitiateRefCount = new RefCountRequest { TopHash = topHash, TopLevel = topLevel } }, cancellationToken);
        while (reply.RefCountReply.IsKeepAlive)
        {
            if (!await replies.MoveNext(cancellationToken))
                throw new InvalidOperationException("The puller closed the call");
            reply = replies.Current;
        }
    }
}

/// <summary>Adds a count to every chunk under a top chunk, as 029's AdjustRefCountService does locally.</summary>
public sealed class TreeRefCountService(IBlobStorePersistence persistence, ActorSystem actorSystem) : IRefCountService
{
    public Task AdjustRefCount(Guid blobStoreId, short count, CancellationToken cancellationToken) =>
        throw new NotSupportedException();

    public Task AdjustRefCount(ChunkInformation top, short count, CancellationToken cancellationToken) =>
        persistence.AdjustRefCountAsync(Source.Single(new ChunkInformation(top.Hash, top.Level, -1))
            .RealiseAllHashes(top.Level, persistence, new RijandelEncryptionProvider())
            .RunAsAsyncEnumerable(actorSystem.Materializer()).Select(x => x.HashOfHash), count, true, cancellationToken);
}
