/*
 * Declares cancellable sync calls: checking which chunk hashes exist (answered as a string array),
 * transferring chunk batches that return chunks, recording a blob's top hash with level and
 * length, and starting reference counts from a top hash.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Garrato.BlobStore.Client;

public interface ISyncCallDispatcher
{
    public Task<string[]> ChunkExistsAsync(IEnumerable<string> hashes, CancellationToken cancellationToken);
    public Task<IEnumerable<ByteChunk>> TransferChunks(IEnumerable<ByteChunk> chunks, CancellationToken cancellationToken);
    public Task TransferTopHash(string hash, int level, Guid blobStoreId, long length, CancellationToken cancellationToken);
    public Task InitiateRefCount(string topHash, int topLevel, CancellationToken cancellationToken);
}
