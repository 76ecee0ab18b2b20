/*
 * Declares the contract for the SQLite index behind the blob store. It covers blob top keys, chunk
 * locations given as container path and offset, chunk reference counts, and delete times. Lookups
 * report a missing entry through OneOf NotFound instead of null. The offset and path changes used
 * when compacting containers take an explicit transaction, so callers can commit or roll them back
 * together.
 */
using System.Collections.Immutable;
using System.Data;
using static Garrato.BlobStore.Persistence.Sqlite.Actors.Commands;
using OneOf;
using OneOf.Types;

namespace Garrato.BlobStore.Persistence.Sqlite.Providers;
#pragma warning disable CS8776
public static class SqliteModels
{
    public record BlobInfoDto(
        byte[] ExternalKey,
        string BlobKey,
        long BlobLevel,
        string CreateTime,
        string LastAccessTime,
        string DeleteTime,
        long AssumedLength);
}
#pragma warning restore CS8776


public interface ISqliteProvider
{
    /// <summary>
    /// count limits how many blob rows are returned.
    /// </summary>
    SqliteModels.BlobInfoDto[] ListBlobs(int count);

    /// <summary>
    /// Returns NotFound rather than null when the hash has no stored location.
    /// </summary>
    OneOf<ChunkPositionDto, NotFound> GetChunkLocation(string hash);
    IAsyncEnumerable<ChunkPositionDto> GetChunkLocations(IEnumerable<string> hash);

    OneOf<TopKeyInformationDto, NotFound> FetchTopKey(FetchBlobInformation command);
    void StoreChunk(string hash, string path, long position, long storeLength, long plainLength, bool increaseRefCount);

    void StoreTopKey(Guid topHashId, string hash, short level, long totalLength);

    void IncrementRefCount(string[] hashes, bool updateDeleteTime);

    string[] CheckChunkExistence(string[] hashes);

    ChunkInfo[] FetchChunkInformation(ImmutableArray<string> commandsHashes);
    Task InitializeDatabase();

    TopKeyInformationDto[] FetchAllTopKey();

    /// <summary>
    /// Together with the next two methods, this adjusts reference counts around maintenance. Each
    /// returns an int, which reads as the number of affected rows.
    /// </summary>
    int SetNonMaintenanceChunksRefCountTo(int refCount);

    int IncrementMaintenanceChunksRefCountBy(IEnumerable<string> blobKeys, int changeAmount);

    int UpdateMaintenanceChunkRefCountBackToNormal(int maintenanceChunkRefCount);

    ChunkPositionDto[] GetZeroRefCountExpiredDeleteTimeChunks();
    IDbTransaction BeginTransaction();
    void CommitTransaction(IDbTransaction dbTransaction);
    void RollbackTransaction(IDbTransaction dbTransaction);
    /// <summary>
    /// Operates inside the caller's transaction and must be committed or rolled back through
    /// CommitTransaction or RollbackTransaction.
    /// </summary>
    int DecreaseChunkOffset(IDbTransaction dbTransaction, string wherePartialPathToContainer, long whereOffsetGreaterEqualThan, long whereOffsetSmallerThan, int decreaseOffsetBy);
    int UpdateChunkPartialPathToContainer(IDbTransaction dbTransaction, string oldPartialPathToContainer, string newPartialPathToContainer);

    int DeleteZeroRefCountChunksWithPartialPathToContainerEqualTo(string partialPathToContainer);

    /// <summary>
    /// Null filters are nullable so a caller can leave a criterion unset.
    /// </summary>
    int SetTopKeyDeleteTime(
        Guid[]? blobStoreFileIdFilter,
        DateTime? greaterThanDeleteDateFilter,
        DateTime? newDeleteDate);

    int DeleteTopKeys(DateTime lessEqualDeleteTimeFilter);

    IAsyncEnumerable<string> CheckChunkExistenceAsync(string[] hashes);
    int SetDeleteTimeOfZeroRefCountChunks(DateTime lessEqualDeleteTimeFilter);
    HashSet<string> GetDistinctBlobsPartialPathToContainers();
}
