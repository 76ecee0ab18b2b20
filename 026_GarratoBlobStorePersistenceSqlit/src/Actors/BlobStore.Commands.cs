/*
 * Groups the request and reply messages for blobs, chunks, top keys and reference counts as
 * immutable records with value equality. They hold only data, so every behavior tied to them lives
 * in the code that builds or handles them.
 */
using System.Collections.Immutable;

using Garrato.BlobStore;

namespace Garrato.BlobStore.Persistence.Sqlite.Actors;

/// <summary>
/// The sealed class only serves as a container, so each record is referenced as Commands.Name.
/// </summary>
public sealed class Commands
{
    public sealed record ListBlobs(int Count);

    public sealed record StoreChunk(string Hash, long Length, ReadOnlyMemory<byte> Data, bool IncreaseRefCount);

    public sealed record FetchChunk(string Hash);

    public sealed record FetchedChunk(string Hash, MemoryBuffer Data, int PlainLength);

    /// <summary>
    /// Record equality compares string arrays by reference, so two instances with identical hash
    /// contents are unequal unless they share one array.
    /// </summary>
    public sealed record CheckChunkExistence(string[] Hashes);

    public sealed record CheckChunkExistenceResult(string[] Hashes);

    public sealed record StoreTopHash(Guid TopHashId, short Level, string Hash, long TotalLength);

    /// <summary>
    /// Having no parameters, every TopKeyNotFound instance equals every other.
    /// </summary>
    public sealed record TopKeyNotFound();

    public sealed record FetchBlobInformation(Guid BlobStoreId);
    public sealed record BlobInformation(Guid BlobStoreId, string BlobKey, short BlobLevel, DateTimeOffset CreateTime, DateTimeOffset LastAccessTime, DateTimeOffset? DeleteTime, long? AssumedLength);

    public sealed record AdjustRefCount(string[] Hashes, short Count, bool UpdateDeleteTime);

    /// <summary>
    /// ImmutableArray equality also compares the underlying array reference, not the elements.
    /// </summary>
    public sealed record FetchChunkInformation(ImmutableArray<string> Hashes);

    public sealed record FetchAllTopKeyInformation();

    public sealed record SetNonMaintenanceChunksRefCountTo(int RefCount);

    public sealed record IncrementMaintenanceChunksRefCountBy(IEnumerable<string> BlobKeys, int ChangeAmount);

    public sealed record UpdateMaintenanceChunkRefCountBackToNormal(int MaintenanceChunkRefCount);

    public sealed record RemoveZeroRefCountChunks();

    public sealed record SetTopKeyDeleteTime(Guid[] BlobStoreFileIdsFilter, DateTime? GreaterThanDeleteDateFilter, DateTime? NewDeleteDate);

    public sealed record DeleteTopKeys(DateTime LessEqualDeleteTimeFilter);

    public sealed record SetDeleteTimeOfZeroRefCountChunks(DateTime newDeleteTime);

    public sealed record RemoveUnusedBlobFiles();
}
