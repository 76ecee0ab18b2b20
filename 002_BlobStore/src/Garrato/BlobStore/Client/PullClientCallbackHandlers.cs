/*
 * Implements the pull callbacks by handing each call to the injected persistence layer or
 * ref-count service, keeping no state beyond those two dependencies. Each method returns the
 * delegated task or async stream directly rather than awaiting it, so results and faults come
 * straight from the delegate.
 */
using Garrato.BlobStore.Client.Service.Grpc;
using Garrato.BlobStore.Persistence;
using Microsoft.Extensions.Logging;

namespace Garrato.BlobStore.Client;

public class PullClientCallbackHandlers : IPullClientCallbackHandlers
{
    private readonly IBlobStorePersistence _blobStorePersistence;
    private readonly IRefCountService _refCountService;

    public PullClientCallbackHandlers(IBlobStorePersistence blobStorePersistence, IRefCountService refCountService)
    {
        _blobStorePersistence = blobStorePersistence;
        _refCountService = refCountService;
    }

    public IAsyncEnumerable<string> CheckChunkExistence(string[] keys, CancellationToken cancellationToken)
    {
        return _blobStorePersistence.ChunkExistsAsync(keys, cancellationToken);
    }

    public Task TransferChunks(IEnumerable<ByteChunk> chunks, CancellationToken cancellationToken)
    {
        // Forwards the chunks with a fixed false flag, so callers of this handler cannot choose
        // that option.
        return _blobStorePersistence.StoreChunks(chunks, false, cancellationToken);
    }

    public Task AdjustRefCount(ChunkInformation chunkInformation, short count, CancellationToken cancellationToken)
    {
        return _refCountService.AdjustRefCount(chunkInformation, count, cancellationToken);
    }


    public Task SetTopHash(string key, short level, long length, Guid blobStoreId, CancellationToken cancellationToken)
    {
        // The persistence method takes the blob store id first and the key third, so the arguments
        // are reordered here.
        return _blobStorePersistence.StoreTopHashAsync(blobStoreId, level, key, length, cancellationToken);
    }
}
