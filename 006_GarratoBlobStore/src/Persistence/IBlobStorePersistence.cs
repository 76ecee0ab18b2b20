/*
 * Defines the storage contract behind the blob store: chunks keyed by hash, top hashes binding a
 * blob store id to a level, root hash and total length, and reference counts on chunks. Beyond
 * plain storage and lookup it carries bulk maintenance calls that reset, raise or restore
 * reference counts, set delete times and remove chunks, blob files and top keys.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Garrato.BlobStore.Persistence;

/// <summary>
/// This interface represents the operation on a persistence storage for storing
/// blob / chunks of data into a persistent target for future homogenous retrival.
/// 
/// Implementations of this interface will use a specific
/// storage solution for storing the blob. 
/// </summary>
public interface IBlobStorePersistence
    {
    /// <summary>
    /// Both store calls take increaseRefCount, so each call chooses whether storing also touches
    /// reference counts.
    /// </summary>
    Task StoreChunks(IEnumerable<ByteChunk> chunks, bool increaseRefCount, CancellationToken cancellationToken);
    Task StoreChunkAsync(string hash, ReadOnlyMemory<byte> data, long length, bool increaseRefCount, CancellationToken cancellationToken);
    /// <summary>
    /// Takes an array but yields strings as an async stream, so callers can consume results before
    /// the whole batch finishes.
    /// </summary>
    IAsyncEnumerable<string> ChunkExistsAsync(string[] hashes, CancellationToken cancellationToken);
    /// <summary>
    /// level defaults to 0 when omitted.
    /// </summary>
    Task<ByteChunk> FetchChunk(string hash, short level = 0);
    IAsyncEnumerable<ByteChunk> FetchChunks(IEnumerable<string> chunks);
    Task StoreTopHashAsync(Guid topHashId, short level, string hash, long totalLength, CancellationToken cancellationToken);
    /// <summary>
    /// An unknown blob store id comes back as the NotFound case of the OneOf rather than as null.
    /// </summary>
    Task<OneOf.OneOf<BlobInformation, OneOf.Types.NotFound>> GetBlobInformationAsync(Guid blobStoreId, CancellationToken cancellationToken);
    Task<ChunkInfo[]> GetChunkInformationAsync(IEnumerable<string> hashes);
    /// <summary>
    /// count is a signed short, so one call can raise or lower counts; hashes arrive as an async
    /// stream.
    /// </summary>
    Task AdjustRefCountAsync(IAsyncEnumerable<string> hashes, short count, bool updateDeleteTime, CancellationToken cancellationToken);
    IAsyncEnumerable<TopKeyExternalKey> GetAllTopKeyInformationAsync(CancellationToken cancellationToken);
    Task<int> SetNonMaintenanceChunksRefCountToAsync(int refCount, CancellationToken cancellationToken);
    /// <summary>
    /// Hashes arrive as an async stream of batches, each an enumerable of hashes.
    /// </summary>
    Task<int> IncrementMaintenanceChunksRefCountByAsync(IAsyncEnumerable<IEnumerable<string>> hashes, int changeAmount, CancellationToken cancellationToken);
    Task<int> UpdateMaintenanceChunkRefCountBackToNormalAsync(int maintenanceChunkRefCount, CancellationToken cancellationToken);
    Task<int> RemoveZeroRefCountChunksAsync(CancellationToken cancellationToken);
    Task<int> SetDeleteTimeOfZeroRefCountChunksAsync(DateTime newDeleteTime, CancellationToken cancellationToken);
    Task<int> RemoveUnusedBlobFilesAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Both date filters and the new date are nullable in the signature.
    /// </summary>
    Task<int> SetTopKeyDeleteTimeAsync(Guid[] blobStoreFileIdsFilter, DateTime? greaterThanDeleteDateFilter, DateTime? newDeleteDate, CancellationToken cancellationToken);
    Task<int> DeleteTopKeysAsync(DateTime lessEqualDeleteTimeFilter, CancellationToken cancellationToken);
    /// <summary>
    /// Same shape as the client ListBlobs, returning BlobInfoEx records.
    /// </summary>
    IAsyncEnumerable<BlobInfoEx> ListBlobs(int count);
}
