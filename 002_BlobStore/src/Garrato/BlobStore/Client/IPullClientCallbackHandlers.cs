/*
 * Declares the callbacks a pull client invokes: checking which chunk keys exist, recording a top
 * hash, storing chunks, and adjusting chunk reference counts.
 */
namespace Garrato.BlobStore.Client;

public interface IPullClientCallbackHandlers
{
    IAsyncEnumerable<string> CheckChunkExistence(string[] keys, CancellationToken cancellationToken);
    Task SetTopHash(string key, short level, long length, Guid blobStoreId, CancellationToken cancellationToken);
    Task TransferChunks(IEnumerable<ByteChunk> chunks, CancellationToken cancellationToken);
    Task AdjustRefCount(ChunkInformation chunkInformation, short count, CancellationToken cancellationToken);
}
