/*
 * Keeps a SQLite index of stored chunks and top-level keys through Dapper. The Blob table maps a
 * chunk hash to the container path, byte offset and lengths of its bytes, plus a RefCount and
 * DeleteTime that drive cleanup. The TopKey table maps a Guid, stored as its byte array, to a root
 * chunk hash, a level and timestamps. InitializeDatabase must run first so that the directory,
 * tables, migrations and indexes exist. Most methods open a short-lived connection per call, but
 * the offset and path rewrites share one transaction from BeginTransaction until CommitTransaction
 * or RollbackTransaction.
 */
using System.Collections.Immutable;
using System.Data;
using Dapper;
using Garrato.BlobStore.Configuration;
using static Garrato.BlobStore.Persistence.Sqlite.Actors.Commands;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using OneOf;
using OneOf.Types;

namespace Garrato.BlobStore.Persistence.Sqlite.Providers;

/// <summary>
/// RefCount values of 0 and up mark normally referenced chunks, -1 is the column default, and
/// values below -1 mark chunks during a maintenance pass.
/// </summary>
public class SqliteProvider : ISqliteProvider
{
    /// <summary>
    /// Supplies BlobStorePersistence, the connection string that every connection and
    /// InitializeDatabase's directory parsing use.
    /// </summary>
    private readonly BlobStoreOptions _options;
    private readonly ILogger<SqliteProvider> _logger;

    public SqliteProvider(BlobStoreOptions options, ILogger<SqliteProvider> logger)
    {
        _options = options;
        _logger = logger;
    }

    public SqliteModels.BlobInfoDto[] ListBlobs(int count)
    {
        // The DeleteTime filter is an SQL comment, so rows with a DeleteTime set are listed too.
        const string sql =
            """
            SELECT ExternalKey, BlobKey, BlobLevel, CreateTime, LastAccessTime, DeleteTime, AssumedLength
            FROM TopKey
            --WHERE DeleteTime IS NULL
            LIMIT {0}
            """;

        // count is formatted straight into the LIMIT clause. In SQLite a negative LIMIT returns
        // every row.
        var query = string.Format(sql, count);

        using var connection = CreateConnection();
        return connection.Query<SqliteModels.BlobInfoDto>(query).ToArray();
    }

    public OneOf<ChunkPositionDto, NotFound> GetChunkLocation(string hash)
    {
        // The aliases rename StoreLength to Length and PlainLength to ChunkLength so that Dapper
        // can map the columns onto ChunkPositionDto by name.
        const string sql =
            """
            SELECT Key as Hash, PartialPathToContainer, Offset, StoreLength as Length, PlainLength as ChunkLength
            FROM Blob
            WHERE Key = @hash
            """;

        var parameters = new DynamicParameters();
        parameters.Add("@hash", hash);

        using var connection = CreateConnection();
        // No matching row yields null from QueryFirstOrDefault, which becomes NotFound. Because
        // Key is the primary key, at most one row can match.
        return connection.QueryFirstOrDefault<ChunkPositionDto>(sql, parameters) is { } dto ? dto : new NotFound();
    }

    public IAsyncEnumerable<ChunkPositionDto> GetChunkLocations(IEnumerable<string> hash)
    {
        // Dapper expands @values into one parameter per hash. Hashes with no row are simply absent
        // from the results, and the rows need not follow the input order.
        const string sql =
            """
            SELECT Key as Hash, PartialPathToContainer, Offset, StoreLength as Length, PlainLength as ChunkLength
            FROM Blob
            WHERE Key IN @values
            """;

        using var connection = CreateConnection();
        var location = connection.QueryUnbufferedAsync<ChunkPositionDto>(sql, new { values = hash });
        return location;
    }

    public OneOf<TopKeyInformationDto, NotFound> FetchTopKey(FetchBlobInformation command)
    {
        const string sql =
            """
            SELECT BlobKey, BlobLevel, CreateTime, LastAccessTime, DeleteTime, AssumedLength, UserProperty
            From TopKey
            WHERE ExternalKey = @BlobStoreId
            """;

        var parameters = new DynamicParameters();
        // The Guid is encoded with ToByteArray, the same encoding StoreTopKey and
        // SetTopKeyDeleteTime use, so lookups compare equal blobs.
        parameters.Add("@BlobStoreId", command.BlobStoreId.ToByteArray());

        using var connection = CreateConnection();
        return connection.QueryFirstOrDefault<TopKeyInformationDto>(sql, parameters) is { } dto ? dto : new NotFound();
    }

    public void StoreChunk(string hash, string path, long position, long storeLength, long plainLength, bool increaseRefCount)
    {
        const string selectSql =
            """
            SELECT Key FROM Blob
            WHERE Key = @hash
            """;

        var parameters = new DynamicParameters();
        parameters.Add("@hash", hash);

        using var connection = CreateConnection();
        // The existence check and the write that follows share one connection but run as separate
        // statements.
        var chunkInfo = connection.QueryFirstOrDefault<string>(selectSql, parameters);
        var chunkExist = chunkInfo != null;

        // An existing chunk only gains a reference when asked. A new chunk is inserted with
        // RefCount 1 or 0, and an existing chunk with increaseRefCount false is left unchanged.
        if (increaseRefCount && chunkExist)
        {
            UpdateRefCount(hash, connection);
        }
        else if (!chunkExist)
        {
            AddChunk(hash, path, position, storeLength, plainLength, increaseRefCount, connection);
        }
    }

    public void StoreTopKey(Guid topHashId, string hash, short level, long totalLength)
    {
        // INSERT OR IGNORE keeps the first row for a given ExternalKey. A second store with the
        // same Guid changes nothing, timestamps included.
        const string sql =
            """
            INSERT OR IGNORE INTO TopKey (ExternalKey, BlobKey, BlobLevel, CreateTime, LastAccessTime, AssumedLength, UserProperty)
            VALUES (@topHashId, @hash, @level, @createTime, @lastAccessTime, @assumedLength, @userProperty)
            """;

        var parameters = new DynamicParameters();
        parameters.Add("@topHashId", topHashId.ToByteArray());
        parameters.Add("@hash", hash);
        parameters.Add("@level", level);
        parameters.Add("@createTime", DateTimeOffset.UtcNow);
        parameters.Add("@lastAccessTime", DateTimeOffset.UtcNow);
        parameters.Add("@assumedLength", totalLength);
        parameters.Add("@userProperty", null); // we currently don't store userProperty

        using var connection = CreateConnection();
        connection.Execute(sql, parameters);
    }

    public void IncrementRefCount(string[] hashes, bool updateDeleteTime)
    {
        var sql =
            """
            UPDATE Blob
            SET RefCount = RefCount + 1
            {0}
            WHERE Key in @hashes
            """;

        // When the flag is set, the text placed between SET and WHERE also clears DeleteTime, so
        // these chunks no longer match the expiry queries that select on a past DeleteTime.
        var deleteTimeString = updateDeleteTime == true ? ", DeleteTime = NULL" : string.Empty;
        var query = string.Format(sql, deleteTimeString);

        var parameters = new DynamicParameters();
        parameters.Add("@hashes", hashes);

        using var connection = CreateConnection();
        connection.Execute(query, parameters);
    }

    /// <summary>
    /// Returns the input hashes that have no Blob row, which is the reverse of what the name
    /// suggests.
    /// </summary>
    public string[] CheckChunkExistence(string[] hashes)
    {
        const string sql =
            """
            SELECT Key
            FROM Blob
            WHERE Key IN @hashes
            """;

        var parameters = new DynamicParameters();
        parameters.Add("@hashes", hashes);

        using var connection = CreateConnection();
        var existsInStore = connection.Query<string>(sql, parameters).ToHashSet();
        // Input order and duplicates are kept. For example, with input ["a","b","a"] and only "b"
        // stored, the result is ["a","a"].
        return hashes.Where(h => !existsInStore.Contains(h)).ToArray();
    }

    public async IAsyncEnumerable<string> CheckChunkExistenceAsync(string[] hashes)
    {
        const string sql =
            """
            SELECT Key
            FROM Blob
            WHERE Key IN @hashes
            """;

        var parameters = new DynamicParameters();
        parameters.Add("@hashes", hashes);

        await using var connection = await CreateConnectionAsync();
        // All stored keys are collected into a set before anything is yielded, so the caller
        // receives missing hashes only after the query has finished.
        var existsInStore = await connection.QueryUnbufferedAsync<string>(sql, parameters).ToHashSetAsync();
        foreach (var hash in hashes.Where(h => !existsInStore.Contains(h)))
        {
            yield return hash;
        }
    }

    public ChunkInfo[] FetchChunkInformation(ImmutableArray<string> commandsHashes)
    {
        // Only hashes that exist come back, paired with their plain length. Callers cannot rely on
        // the result length matching commandsHashes.
        const string sql =
            """
            SELECT Key as Hash, PlainLength as Length
            FROM Blob
            WHERE Key IN @hashes
            """;
        var parameters = new DynamicParameters();
        parameters.Add("@hashes", commandsHashes);

        using var connection = CreateConnection();
        return connection.Query<ChunkInfo>(sql, parameters).ToArray();
    }

    public async Task InitializeDatabase()
    {
        // Extracts the file path from the connection string. For example, "Data
        // Source=data/x.db;Cache=Shared" gives "data/x.db", and with no ';' after it the rest of
        // the string is taken.
        var begin = _options.BlobStorePersistence.IndexOf("Data Source=", StringComparison.Ordinal) + "Data Source=".Length;
        var end = _options.BlobStorePersistence.IndexOf(';', begin);
        var db = _options.BlobStorePersistence;
        if (end < 0)
        {
            end = db.Length;
        }
        var directory = Path.GetDirectoryName(db[begin..end]);
        // A bare file name has no directory part, so nothing is created and the file lands in the
        // working directory.
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        await using var connection = await CreateConnectionAsync();
        // The order matters: the Blob table must exist before its migrations inspect it, and each
        // helper opens its own connection.
        await CreateBlobTable();
        await MigrateBlobTable();
        await CreateTopKeyTable();
    }

    private async Task<SqliteConnection> CreateConnectionAsync()
    {
        var connection = new SqliteConnection(_options.BlobStorePersistence);

        await connection.ExecuteAsync("PRAGMA journal_mode = WAL;");
        await connection.ExecuteAsync("PRAGMA synchronous = NORMAL;");
        await connection.ExecuteAsync("PRAGMA journal_size_limit = 6144000;");
        return connection;
    }

    private SqliteConnection CreateConnection()
    {
        var connection = new SqliteConnection(_options.BlobStorePersistence);
        // The connection is opened and returned open, so callers dispose it with using.
        // BeginTransaction is the exception and hands it to the transaction instead.
        connection.Open();

        connection.Execute("PRAGMA journal_mode = WAL;");
        connection.Execute("PRAGMA synchronous = NORMAL;");
        connection.Execute("PRAGMA journal_size_limit = 6144000;");
        return connection;
    }

    private void AddChunk(string hash, string path, long position, long storeLength, long plainLength, bool increaseRefCount, SqliteConnection connection)
    {
        // The initial RefCount is written as a literal 1 or 0 rather than a parameter, so a newly
        // stored chunk starts referenced only when the caller counts it.
        var sqlAdd =
            $"""
            INSERT INTO Blob (Key, PartialPathToContainer, Offset, StoreLength, PlainLength, RefCount)
            VALUES (@hash, @path, @position, @storeLength, @plainLength, {(increaseRefCount ? 1 : 0)})
            """;
        var parameters = new DynamicParameters();

        parameters.Add("@hash", hash);
        parameters.Add("@path", path);
        parameters.Add("@position", position);
        parameters.Add("@storeLength", storeLength);
        parameters.Add("@plainLength", plainLength);

        connection.Execute(sqlAdd, parameters);
    }

    private void UpdateRefCount(string hash, SqliteConnection connection)
    {
        const string sql =
            """
            UPDATE Blob
            SET RefCount = RefCount + 1
            WHERE Key = @hash
            """;

        var parameters = new DynamicParameters();
        parameters.Add("@hash", hash);

        connection.Execute(sql, parameters);
    }

    private async Task CreateBlobTable()
    {
        // Newly created tables already contain RefCount and DeleteTime, so on a fresh database
        // every MigrateBlobTable check finds its column and does nothing.
        const string query =
            """
            CREATE TABLE IF NOT EXISTS Blob
            (
                Key TEXT PRIMARY KEY,
                PartialPathToContainer TEXT NOT NULL,
                Offset INTEGER NOT NULL,
                StoreLength INTEGER NOT NULL,
                PlainLength INTEGER,
                RefCount INTEGER NOT NULL DEFAULT -1,
                DeleteTime text DEFAULT NULL
            )
            """;
        await using var connection = await CreateConnectionAsync();

        await connection.ExecuteAsync(query);
        // The RefCount index supports the maintenance and cleanup updates that filter on RefCount.
        await connection.ExecuteAsync("CREATE INDEX IF NOT EXISTS ChunkRefCountIndex ON Blob (RefCount)");
    }

    private async Task MigrateBlobTable()
    {
        // Each step checks the stored CREATE statement text in sqlite_master, which makes the
        // migration safe to run on every start. ExecuteScalarAsync returns null when no row
        // matches.
        await using var connection = await CreateConnectionAsync();
        
        // Version 11.3.2 --LastRequest to DeleteTime migration
        var lastRequestToDeleteTimeResult = await connection.ExecuteScalarAsync(
            """
            SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = 'Blob' AND sql LIKE '%LastRequested%';
            """
        );
        // The rebuilt Blob table keeps the primary key and the NOT NULL constraints. It has no
        // RefCount or DeleteTime, and the next two steps add
        // those back.
        if (lastRequestToDeleteTimeResult is not null && lastRequestToDeleteTimeResult != DBNull.Value)
        {
            // The old backup is dropped first because CREATE TABLE IF NOT EXISTS would otherwise
            // keep stale rows from an earlier run instead of the current Blob contents.
            await connection.ExecuteAsync("DROP TABLE IF EXISTS BlobBackupOnMigrate");
            // The backup table stays in place after the copy back.
            await connection.ExecuteAsync("CREATE TABLE IF NOT EXISTS BlobBackupOnMigrate AS SELECT Key, PartialPathToContainer, Offset, StoreLength, PlainLength FROM Blob");
            await connection.ExecuteAsync("DROP TABLE IF EXISTS Blob");
            await connection.ExecuteAsync("CREATE TABLE Blob (Key TEXT PRIMARY KEY, PartialPathToContainer TEXT NOT NULL, Offset INTEGER NOT NULL, StoreLength INTEGER NOT NULL, PlainLength INTEGER)");
            await connection.ExecuteAsync("INSERT INTO Blob (Key, PartialPathToContainer, Offset, StoreLength, PlainLength) SELECT Key, PartialPathToContainer, Offset, StoreLength, PlainLength FROM BlobBackupOnMigrate");
        }

        // Version 11.3.2 --RefCount migration
        var refCountColumnExist = await connection.ExecuteScalarAsync(
            """
            SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = 'Blob' AND sql LIKE '%RefCount%';
            """
        );
        // Rows that existed before the column was added get RefCount -1, which the maintenance and
        // cleanup queries that match 0, above -1 or below -1 all leave out.
        if (refCountColumnExist is null || refCountColumnExist == DBNull.Value)
        {
            await connection.ExecuteAsync("ALTER TABLE Blob ADD COLUMN RefCount integer NOT NULL DEFAULT -1");
            await connection.ExecuteAsync("CREATE INDEX IF NOT EXISTS ChunkRefCountIndex ON Blob (RefCount)");
        }

        // Version 11.5.0 --DeleteTime column addition
        var deleteTimeColumnExist = await connection.ExecuteScalarAsync(
            """
            SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = 'Blob' AND sql LIKE '%DeleteTime%';
            """
        );
        // Existing rows get a NULL DeleteTime, and NULL never satisfies the <= comparisons used
        // for expiry.
        if (deleteTimeColumnExist is null || deleteTimeColumnExist == DBNull.Value)
        {
            await connection.ExecuteAsync("ALTER TABLE Blob ADD COLUMN DeleteTime text DEFAULT NULL");
            await connection.ExecuteAsync("CREATE INDEX IF NOT EXISTS ChunkDeleteTimeIndex ON Blob (DeleteTime)");
        }
    }

    private async Task CreateTopKeyTable()
    {
        const string query =
            """
            CREATE TABLE IF NOT EXISTS TopKey (
            ExternalKey blob PRIMARY KEY,
            BlobKey text NOT NULL,
            BlobLevel integer NOT NULL,
            CreateTime text NOT NULL,
            LastAccessTime text NOT NULL,
            DeleteTime text DEFAULT NULL,
            AssumedLength integer DEFAULT -1,
            UserProperty text
            )
            """;

        await using var connection = await CreateConnectionAsync();

        await connection.ExecuteAsync(query);
        // The DeleteTime index serves SetTopKeyDeleteTime and DeleteTopKeys, which both filter on
        // that column.
        await connection.ExecuteAsync("CREATE INDEX IF NOT EXISTS TopKeyDeleteTimeIndex ON TopKey (DeleteTime)");
    }

    public TopKeyInformationDto[] FetchAllTopKey()
    {
        // Rows with a negative BlobLevel are left out of the result.
        const string sql =
            """
            SELECT ExternalKey, BlobKey, BlobLevel, CreateTime, LastAccessTime, DeleteTime, AssumedLength, UserProperty
            FROM TopKey
            WHERE BlobLevel >= 0
            """;
        using var connection = CreateConnection();
        return connection.Query<TopKeyInformationDto>(sql).ToArray();
    }

    public int SetNonMaintenanceChunksRefCountTo(int refCount)
    {
        // Only blobs in normal state, ie not maintenance-refed with a small negative refcount can be set to maintenance/reset
        var sql =
            $"""
            UPDATE Blob
            SET RefCount =
            {refCount}
            WHERE RefCount > -1
            """;
        using var connection = CreateConnection();
        return connection.Execute(sql);
    }

    public int IncrementMaintenanceChunksRefCountBy(
        IEnumerable<string> blobKeys,
        int changeAmount)
    {
        // Only rows already in the maintenance range below -1 change. For example, a chunk set to
        // -10 and then incremented by 1 three times reaches -7.
        var sqlAdd =
            $"""
            UPDATE Blob
            SET RefCount = RefCount + {changeAmount}
            WHERE
            RefCount < -1
            AND Key in @{nameof(blobKeys)}
            """;
        var parameters = new DynamicParameters();
        // The parameter name comes from nameof, so it stays equal to the @blobKeys placeholder in
        // the SQL, and Dapper expands the sequence into an IN list.
        parameters.Add($"@{nameof(blobKeys)}", blobKeys);

        using var connection = CreateConnection();
        return connection.Execute(sqlAdd, parameters);
    }

    public int UpdateMaintenanceChunkRefCountBackToNormal(int maintenanceChunkRefCount)
    {
        // Will revert all maintenance (-2 and lower) refCount to 0 or 1 depending on refCount being below the reset count
        // This allows maintenance chunkrefs to continue to re-load blob key (turned into at least 1 refCount)
        // While the rest cannot ever be referenced (bumping refCount to -#) by blobs in the main split of the system
        var sql =
            $"""
            UPDATE Blob
            SET RefCount = CASE
                WHEN RefCount <= {maintenanceChunkRefCount}
                THEN 0
                ELSE RefCount+{-maintenanceChunkRefCount}
            END
            WHERE RefCount < -1
            """;
        using var connection = CreateConnection();
        return connection.Execute(sql);
    }

    public ChunkPositionDto[] GetZeroRefCountExpiredDeleteTimeChunks()
    {
        // Only chunks with no references and a DeleteTime at or before now are returned. A NULL
        // DeleteTime never matches, so chunks that were never scheduled stay out.
        const string sql =
            """
            SELECT PartialPathToContainer, Offset, StoreLength as Length, PlainLength as ChunkLength, DeleteTime
            FROM Blob
            WHERE RefCount = 0
            AND DeleteTime <= @datetimeoffsetnow
            """;

        var parameters = new DynamicParameters();
        parameters.Add("@datetimeoffsetnow", DateTimeOffset.UtcNow);

        using var connection = CreateConnection();
        return connection.Query<ChunkPositionDto>(sql, parameters).ToArray();
    }

    public IDbTransaction BeginTransaction()
    {
        // The connection is not disposed here because the returned transaction depends on it.
        // Later calls reach it through dbTransaction.Connection.
        var connection = CreateConnection();
        return connection.BeginTransaction();
    }

    public void CommitTransaction(IDbTransaction dbTransaction)
    {
        dbTransaction.Commit();
    }

    public void RollbackTransaction(IDbTransaction dbTransaction)
    {
        dbTransaction.Rollback();
    }

    public int DecreaseChunkOffset(IDbTransaction dbTransaction, string wherePartialPathToContainer, long whereOffsetGreaterEqualThan, long whereOffsetSmallerThan, int decreaseOffsetBy)
    {
        // Shifts chunks in the half-open range [greaterEqual, smaller) of one container. For
        // example, with bounds 100 and 500 and a decrease of 40, offset 100 becomes 60, 499
        // becomes 459, and 500 is untouched.
        const string sql =
            """
            UPDATE Blob
            SET Offset = Offset - @decreaseOffsetBy
            WHERE PartialPathToContainer = @wherePartialPathToContainer
            AND Offset >= @whereOffsetGreaterEqualThan
            AND Offset < @whereOffsetSmallerThan
            """;

        var parameters = new DynamicParameters();
        parameters.Add("@decreaseOffsetBy", decreaseOffsetBy);
        parameters.Add("@wherePartialPathToContainer", wherePartialPathToContainer);
        parameters.Add("@whereOffsetGreaterEqualThan", whereOffsetGreaterEqualThan);
        parameters.Add("@whereOffsetSmallerThan", whereOffsetSmallerThan);

        // Runs on the transaction's own connection, so the change stays uncommitted until
        // CommitTransaction is called.
        return dbTransaction.Connection.Execute(sql, parameters, dbTransaction);
    }

    public int UpdateChunkPartialPathToContainer(IDbTransaction dbTransaction, string oldPartialPathToContainer, string newPartialPathToContainer)
    {
        // Renames every chunk row of one container at once, whatever its RefCount.
        const string sql =
            """
            UPDATE Blob
            SET PartialPathToContainer = @newPartialPathToContainer
            WHERE PartialPathToContainer = @oldPartialPathToContainer
            """;

        var parameters = new DynamicParameters();
        parameters.Add("@newPartialPathToContainer", newPartialPathToContainer);
        parameters.Add("@oldPartialPathToContainer", oldPartialPathToContainer);

        return dbTransaction.Connection.Execute(sql, parameters, dbTransaction);
    }

    public int DeleteZeroRefCountChunksWithPartialPathToContainerEqualTo(string partialPathToContainer)
    {
        // Only unreferenced rows in the container are removed. Rows at -1 or below and referenced
        // rows stay.
        const string sql =
            """
            DELETE FROM Blob
            WHERE PartialPathToContainer = @partialPathToContainer
            AND RefCount = 0
            """;
        var parameters = new DynamicParameters();
        parameters.Add("@partialPathToContainer", partialPathToContainer);

        using var connection = CreateConnection();
        return connection.Execute(sql, parameters);
    }

    public int SetTopKeyDeleteTime(
        Guid[]? blobStoreFileIdsFilter,
        DateTime? greaterThanDeleteDateFilter,
        DateTime? newDeleteDate)
    {
        var updateTopKeySql = new System.Text.StringBuilder(
            """
            UPDATE TopKey SET DeleteTime = @newDeleteDate
            """);

        // With both filters null no WHERE clause is added, so every TopKey row is updated. With
        // both filters set, the clauses are joined with AND.
        if (blobStoreFileIdsFilter is not null || greaterThanDeleteDateFilter.HasValue)
        {
            string?[] whereClauses = [
                blobStoreFileIdsFilter is not null ? "ExternalKey IN @blobStoreFileIdsFilter" : null,
                greaterThanDeleteDateFilter.HasValue ? "DeleteTime > @greaterThanDeleteDateFilter" : null];

            updateTopKeySql.Append(" WHERE ");
            updateTopKeySql.Append(string.Join(" AND ", whereClauses.Where(s => !string.IsNullOrEmpty(s))));
        }

        var parameters = new DynamicParameters();
        // A null newDeleteDate writes NULL and clears the delete time. new DateTimeOffset takes
        // its offset from the DateTime's Kind.
        parameters.Add("@newDeleteDate", newDeleteDate.HasValue ? new DateTimeOffset(newDeleteDate.Value) : null);
        if (blobStoreFileIdsFilter is not null)
        {
            parameters.Add("@blobStoreFileIdsFilter", blobStoreFileIdsFilter.Select(g => g.ToByteArray()).ToArray());
        }
        if (greaterThanDeleteDateFilter.HasValue)
        {
            // Rows whose DeleteTime is NULL never satisfy the greater-than filter, so they are
            // skipped whenever this filter is given.
            parameters.Add("@greaterThanDeleteDateFilter", new DateTimeOffset(greaterThanDeleteDateFilter.Value));
        }

        using var connection = CreateConnection();
        return connection.Execute(updateTopKeySql.ToString(), parameters);
    }

    public int DeleteTopKeys(DateTime lessEqualDeleteTimeFilter)
    {
        // Rows with a NULL DeleteTime are never deleted here.
        const string sql =
            """
            DELETE FROM TopKey
            WHERE DeleteTime <= @lessEqualDeleteTimeFilter
            """;

        var parameters = new DynamicParameters();
        parameters.Add("@lessEqualDeleteTimeFilter", new DateTimeOffset(lessEqualDeleteTimeFilter));

        using var connection = CreateConnection();
        return connection.Execute(sql, parameters);
    }

    public int SetDeleteTimeOfZeroRefCountChunks(DateTime newDeleteTime)
    {
        // Unreferenced chunks are either scheduled or moved earlier, never later. For example, an
        // existing DeleteTime of day 5 with a new time of day 3 becomes day 3, but with a new time
        // of day 7 it stays at day 5.
        const string sql =
            """
            UPDATE Blob
            SET DeleteTime = @newDeleteTime
            WHERE RefCount = 0
            AND (DeleteTime IS NULL OR DeleteTime > @newDeleteTime)
            """;

        var parameters = new DynamicParameters();
        parameters.Add("@newDeleteTime", new DateTimeOffset(newDeleteTime));

        using var connection = CreateConnection();
        return connection.Execute(sql, parameters);
    }

    public HashSet<string> GetDistinctBlobsPartialPathToContainers()
    {
        // Containers are listed from the Blob rows alone, whatever their RefCount, and the set
        // removes duplicate paths.
        const string sql =
            """
            SELECT DISTINCT PartialPathToContainer
            FROM Blob;
            """;

        using var connection = CreateConnection();
        var containers = connection.Query<string>(sql).ToHashSet();
        return containers;
    }
}
