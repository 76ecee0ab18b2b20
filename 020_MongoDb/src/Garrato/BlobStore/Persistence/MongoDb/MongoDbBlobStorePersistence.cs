/*
 * Stores content-addressed byte chunks and top-level blob records in two MongoDB collections,
 * "BlobTransferChunks" and "TopKey", and reads them back. Every operation reaches the collections
 * through OpenCollection, which creates one MongoClient on first use and keeps it in static fields
 * shared by all instances. Chunk writes are upserts that fill document fields only on insert, so
 * storing an existing hash again leaves its data alone and can only raise its reference count. The
 * chunk-write upserts run inside a Polly retry pipeline built in the constructor. Store, fetch and
 * chunk-reuse figures are reported through BlobStoreMetrics.
 */
using System.Buffers;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Garrato.BlobStore.Metrics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using Polly;
using Polly.Retry;
using OneOf;
using OneOf.Types;
using MongoUrl = MongoDB.Driver.MongoUrl;

namespace Garrato.BlobStore.Persistence.MongoDb;

public class MongoDbBlobStorePersistence : IBlobStorePersistence
{
    private readonly IConfiguration _configuration;
    private readonly ILogger<MongoDbBlobStorePersistence> _logger;
    private readonly ResiliencePipeline _storePipeline;
    /// <summary>
    /// Static, so the first instance to open a collection fixes the database name for the rest of
    /// the process.
    /// </summary>
    private static string? _databaseName;
    private static MongoClient? _mongoClient;

    public MongoDbBlobStorePersistence(IConfiguration configuration, ILogger<MongoDbBlobStorePersistence> logger)
    {
        _configuration = configuration;
        _logger = logger;

        // Polly doubles the delay from 100 ms on each of up to 5 retries and caps it at 3 s;
        // jitter makes the actual waits vary around that curve.
        var retryOptions = new RetryStrategyOptions
        {
            // Exponential backoff 100ms ... 3s with jitter
            BackoffType = DelayBackoffType.Exponential,
            UseJitter = true,
            MaxRetryAttempts = 5,
            MaxDelay = TimeSpan.FromSeconds(3),
            Delay = TimeSpan.FromSeconds(0.1),

            // Log retry attempts
            OnRetry = arguments =>
            {
                var exceptionMessage = arguments.Outcome.Exception?.Message ?? "No exception message";
                // Rounding up means any positive delay logs at least 1 second; for example, 0.25 s
                // is logged as 1, so only a zero delay skips the warning.
                var delaySeconds = (int)Math.Ceiling(arguments.RetryDelay.TotalSeconds);
                if (delaySeconds > 0)
                    _logger.LogWarning("Retrying operation in {DelaySeconds} second(s) due to exception: {Exception}",
                        delaySeconds, exceptionMessage);
                // A default ValueTask is an already completed callback.
                return default;
            }
        };

        _storePipeline = new ResiliencePipelineBuilder()
            .AddRetry(retryOptions)
            .Build();
    }

    /// <summary>
    /// Sends all chunks in one bulk write instead of a round trip per chunk; the whole batch is
    /// retried as a unit by the pipeline.
    /// </summary>
    public async Task StoreChunks(IEnumerable<ByteChunk> chunks, bool increaseRefCount,
        CancellationToken cancellationToken)
    {
        var collection = OpenCollection<BlobEntry>("BlobTransferChunks", _configuration);
        var updates = new List<UpdateOneModel<BlobEntry>>();
        var seenHashes = new HashSet<string>();

        var stopwatch = Stopwatch.StartNew();
        var chunkCount = 0;

        foreach (var chunk in chunks)
        {
            // Drops repeats within this call so the bulk write holds at most one upsert per key. A
            // repeat would otherwise add a second RefCount increment for the same chunk.
            if (!seenHashes.Add(chunk.ChunkInformation.HashOfHash)) continue;

            var filter = Builders<BlobEntry>.Filter.Eq(f => f.Key, chunk.ChunkInformation.HashOfHash);

            // SetOnInsert only writes when the upsert creates the document, so an existing chunk
            // keeps its original data, size and creation time.
            var update = Builders<BlobEntry>.Update
                .SetOnInsert(f => f.CreatedAt, DateTimeOffset.UtcNow)
                .SetOnInsert(f => f.Key, chunk.ChunkInformation.HashOfHash)
                .SetOnInsert(f => f.Size, chunk.ChunkInformation.Length)
                .SetOnInsert(f => f.Value, chunk.Data.Memory);

            // When the upsert inserts, $inc on a missing field starts RefCount at 1; on an
            // existing document it adds 1.
            if (increaseRefCount) update = update.Inc(p => p.RefCount, 1);

            var m = new UpdateOneModel<BlobEntry>(filter, update)
            {
                IsUpsert = true
            };

            updates.Add(m);

            // Counts unique chunks only, so the metrics reflect documents sent rather than items
            // in the input.
            chunkCount++;
        }

        // Skipped when nothing was enumerated, because the driver does not accept a bulk write
        // with no requests.
        if (updates.Count > 0)
            await _storePipeline.ExecuteAsync(async (state, ct) =>
            {
                await collection.BulkWriteAsync(state, null, ct);
            }, updates, cancellationToken);

        stopwatch.Stop();
        // Record metrics
        if (chunkCount > 0)
        {
            BlobStoreMetrics.StoreThroughput.Add(chunkCount);
            // Spreads one bulk-write time over its chunks; for example, 200 ms for 4 chunks
            // records 50 ms per chunk.
            var avgLatencyPerChunk = stopwatch.Elapsed.TotalMilliseconds / chunkCount;
            BlobStoreMetrics.StoreLatency.Record(avgLatencyPerChunk);
        }
    }

    /// <summary>
    /// Single-chunk variant of StoreChunks with the same insert-only upsert and optional RefCount
    /// increment; latency is recorded for the whole call.
    /// </summary>
    public async Task StoreChunkAsync(string hash, ReadOnlyMemory<byte> data, long length, bool increaseRefCount,
        CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        var collection = OpenCollection<BlobEntry>("BlobTransferChunks", _configuration);
        await InternalStoreChunk(collection, hash, data, length, increaseRefCount, cancellationToken);
        stopwatch.Stop();

        // Record metrics
        BlobStoreMetrics.StoreThroughput.Add(1);
        BlobStoreMetrics.StoreLatency.Record(stopwatch.Elapsed.TotalMilliseconds);
    }

    private async Task InternalStoreChunk(IMongoCollection<BlobEntry> collection, string hash,
        ReadOnlyMemory<byte> data,
        long length, bool increaseRefCount, CancellationToken cancellationToken)
    {
        var update = Builders<BlobEntry>.Update
            .SetOnInsert(f => f.CreatedAt, DateTimeOffset.UtcNow)
            .SetOnInsert(f => f.Key, hash)
            .SetOnInsert(f => f.Size, length)
            .SetOnInsert(f => f.Value, data);

        if (increaseRefCount) update = update.Inc(p => p.RefCount, 1);

        // The update definition goes in as pipeline state, so the lambda captures only the
        // collection and hash.
        await _storePipeline.ExecuteAsync(async (state, ct) =>
        {
            await collection.UpdateOneAsync(f => f.Key == hash,
                state,
                new UpdateOptions { IsUpsert = true },
                ct);
        }, update, cancellationToken);
    }


    public async Task<ByteChunk> FetchChunk(string hash, short level = 0)
    {
        var stopwatch = Stopwatch.StartNew();

        // Looks the chunk up by its Key; no cancellation token is passed to this query.
        var result = await OpenCollection<BlobEntry>("BlobTransferChunks", _configuration)
            .Find(f => f.Key == hash)
            .FirstOrDefaultAsync();

        if (result == null)
        {
            _logger.LogError("Chunk with hash {Hash} not found", hash);
            throw new ChunkNotFoundException(hash, -1);
        }

        // A pooled block may be larger than requested, so the true length travels separately in
        // MemoryBuffer. The rented owner passes to the returned chunk.
        var memory = MemoryPool<byte>.Shared.Rent(result.Value.Length);
        result.Value.CopyTo(memory.Memory);

        // Record metrics
        BlobStoreMetrics.FetchThroughput.Add(1);
        BlobStoreMetrics.FetchLatency.Record(stopwatch.Elapsed.TotalMilliseconds);

        var buffer = new MemoryBuffer(memory, result.Value.Length);
        // The level is echoed from the caller's argument; the stored document does not supply it.
        return new ByteChunk(buffer, new ChunkInformation(hash, level, result.Value.Length));
    }

    /// <summary>
    /// Loads every matching document into memory with one query, records metrics, then yields a
    /// pooled copy of each. Hashes with no document are simply absent from the output, and result
    /// order follows the query, not the input.
    /// </summary>
    public async IAsyncEnumerable<ByteChunk> FetchChunks(IEnumerable<string> hashes)
    {
        var stopwatch = Stopwatch.StartNew();

        var cursor = await OpenCollection<BlobEntry>("BlobTransferChunks", _configuration).AsQueryable()
            .Where(f => hashes.Contains(f.Key))
            .Select(c => new { c.Key, c.Value, c.Size })
            .ToListAsync();

        stopwatch.Stop();

        // Record metrics
        if (cursor.Count > 0)
        {
            BlobStoreMetrics.FetchThroughput.Add(cursor.Count);
            var avgLatencyPerChunk = stopwatch.Elapsed.TotalMilliseconds / cursor.Count;
            BlobStoreMetrics.FetchLatency.Record(avgLatencyPerChunk);
        }

        foreach (var entry in cursor)
        {
            var memory = MemoryPool<byte>.Shared.Rent(entry.Value.Length);
            entry.Value.CopyTo(memory.Memory);
            var buffer = new MemoryBuffer(memory, entry.Value.Length);

            // Level -1 is used here because the query does not yield a level.
            yield return new ByteChunk(buffer, new ChunkInformation(entry.Key, level: -1, (int)entry.Size));
        }
    }

    public async Task StoreTopHashAsync(Guid topHashId, short level, string hash, long totalLength,
        CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow;
        // The Guid's byte form is the TopKey lookup key; GetBlobInformationAsync and ListBlobs
        // rely on this encoding.
        var externalKey = topHashId.ToByteArray();

        // Only LastAccessTime is refreshed on every call; storing again under the same id keeps
        // the first blob key, level and length.
        var update = Builders<MongoDbTopKey>.Update
            .Set(f => f.LastAccessTime, now)
            .SetOnInsert(f => f.BlobKey, hash)
            .SetOnInsert(f => f.BlobLevel, level)
            .SetOnInsert(f => f.CreateTime, now)
            .SetOnInsert(f => f.ExternalKey, externalKey)
            .SetOnInsert(f => f.UserProperty, "")
            .SetOnInsert(f => f.AssumedLength, totalLength);

        await OpenCollection<MongoDbTopKey>("TopKey", _configuration)
            .UpdateOneAsync(f => f.ExternalKey == externalKey,
                update,
                new UpdateOptions { IsUpsert = true },
                cancellationToken);
    }

    public async Task<OneOf<BlobInformation, NotFound>> GetBlobInformationAsync(Guid blobStoreId,
        CancellationToken cancellationToken)
    {
        var result = await OpenCollection<MongoDbTopKey>("TopKey", _configuration)
            .Find(f => f.ExternalKey == blobStoreId.ToByteArray())
            .FirstOrDefaultAsync(cancellationToken);

        // A missing id is returned as NotFound rather than thrown, unlike FetchChunk.
        if (result == null) return new NotFound();
        return new BlobInformation(blobStoreId, result.BlobKey, result.BlobLevel, result.AssumedLength);
    }

    public Task<ChunkInfo[]> GetChunkInformationAsync(IEnumerable<string> hashes)
    {
        // The query runs synchronously and the result is wrapped in an already completed task.
        var chunks = OpenCollection<BlobEntry>("BlobTransferChunks", _configuration)
            .AsQueryable()
            .Where(c => hashes.Contains(c.Key))
            .Select(c => new ChunkInfo(c.Key, c.Size))
            .ToArray();

        return Task.FromResult(chunks);
    }

    public async Task AdjustRefCountAsync(IAsyncEnumerable<string> hashes, short count, bool updateDeleteTime,
        CancellationToken cancellationToken)
    {
        // Shared across all batches, so a hash is adjusted only the first time it appears anywhere
        // in the stream.
        var unUsedHashes = new HashSet<string>();
        var collection = OpenCollection<BlobEntry>("BlobTransferChunks", _configuration);
        await foreach (var chunk in hashes.Grouped(128).WithCancellation(cancellationToken))
        {
            // Filters out hashes already seen. If a whole batch is repeats, the $in filter is
            // empty and matches no documents.
            var batch = chunk.Where(hash => unUsedHashes.Add(hash));
            // The count may be negative, which lowers the reference count.
            var updated = Builders<BlobEntry>.Update.Inc(f => f.RefCount, count);
            var filter = Builders<BlobEntry>.Filter.In(f => f.Key, batch);
            await collection.UpdateManyAsync(filter, updated, cancellationToken: cancellationToken);
        }
    }

    /// <summary>
    /// Yields the requested hashes that have no stored chunk, so callers upload only those. Except
    /// also removes repeats among them.
    /// </summary>
    public async IAsyncEnumerable<string> ChunkExistsAsync(string[] hashes,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Get existing hashes
        var existing = OpenCollection<BlobEntry>("BlobTransferChunks", _configuration).AsQueryable()
            .Where(doc => hashes.Contains(doc.Key))
            .Select(doc => doc.Key)
            .ToHashSet();

        // Calculate reuse rate: percentage of hashes that already exist in DB
        if (hashes.Length > 0)
        {
            // Share of requested hashes already stored; for example, 3 of 4 found records 75.0.
            // The guard above avoids dividing by zero on an empty request.
            var reuseRate = (double)existing.Count / hashes.Length * 100.0;
            BlobStoreMetrics.ChunkReuseRate.Record(reuseRate);
        }

        foreach (var hash in hashes.Except(existing))
            yield return hash;
    }

    private static IMongoCollection<T> OpenCollection<T>(string collectionName, IConfiguration configuration)
    {
        // Lazily builds the shared client from the "BlobStorePersistence" connection string. The
        // database comes from that string, else "BlobTransferDb".
        if (_mongoClient == null)
        {
            var connectionString = configuration.GetConnectionString("BlobStorePersistence");
            _mongoClient = new MongoClient(connectionString);
            _databaseName = MongoUrl.Create(connectionString).DatabaseName ?? "BlobTransferDb";
        }

        return _mongoClient.GetDatabase(_databaseName)
            .GetCollection<T>(collectionName);
    }

    public IAsyncEnumerable<TopKeyExternalKey> GetAllTopKeyInformationAsync(CancellationToken cancellationToken)
    {
        // Throws NotSupportedException for every call, as do the other members that throw the same
        // way.
        throw new NotSupportedException();
    }

    public Task<int> SetNonMaintenanceChunksRefCountToAsync(int refCount, CancellationToken cancellationToken)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Applies changeAmount to every key in each batch with one UpdateMany per batch; unlike
    /// AdjustRefCountAsync it does not remove repeated hashes.
    /// </summary>
    public async Task<int> IncrementMaintenanceChunksRefCountByAsync(IAsyncEnumerable<IEnumerable<string>> hashes,
        int changeAmount, CancellationToken cancellationToken)
    {
        var collection = OpenCollection<BlobEntry>("BlobTransferChunks", _configuration);
        await foreach (var batch in hashes.WithCancellation(cancellationToken))
        {
            // Build the update: increment RefCount by "changeAmount"
            var update = Builders<BlobEntry>.Update.Inc(f => f.RefCount, changeAmount);

            // Build the filter: key is in the batch
            var filter = Builders<BlobEntry>.Filter.In(f => f.Key, batch);

            // Perform the update
            await collection.UpdateManyAsync(filter, update, cancellationToken: cancellationToken);
        }

        return 0;
    }

    public Task<int> UpdateMaintenanceChunkRefCountBackToNormalAsync(int maintenanceChunkRefCount,
        CancellationToken cancellationToken)
    {
        throw new NotSupportedException();
    }

    public Task<int> RemoveZeroRefCountChunksAsync(CancellationToken cancellationToken)
    {
        throw new NotSupportedException();
    }

    public Task<int> SetTopKeyDeleteTimeAsync(Guid[] blobStoreFileIdsFilter, DateTime? greaterThanDeleteDateFilter,
        DateTime? newDeleteDate, CancellationToken cancellationToken)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Streams up to count TopKey records without ordering, so which records come back is up to the
    /// server.
    /// </summary>
    public async IAsyncEnumerable<BlobInfoEx> ListBlobs(int count)
    {
        // Limit to count
        var cursor = await OpenCollection<MongoDbTopKey>("TopKey", _configuration)
            .AsQueryable()
            .Take(count)
            .ToCursorAsync();

        while (await cursor.MoveNextAsync())
            foreach (var doc in cursor.Current)
            {
                // Reverses the ToByteArray encoding used by StoreTopHashAsync to recover the Guid.
                var guid = new Guid(doc.ExternalKey);
                var externalKey = guid.ToString();
                // Missing access or delete times become DateTimeOffset.MinValue, and the stored
                // long length is narrowed to int.
                yield return new BlobInfoEx(externalKey,
                    doc.BlobKey,
                    doc.BlobLevel,
                    doc.LastAccessTime ?? DateTimeOffset.MinValue,
                    doc.DeleteTime ?? DateTimeOffset.MinValue,
                    (int)doc.AssumedLength);
            }
    }

    public Task<int> DeleteTopKeysAsync(DateTime lessEqualDeleteTimeFilter, CancellationToken cancellationToken)
    {
        throw new NotSupportedException();
    }

    public Task<int> SetDeleteTimeOfZeroRefCountChunksAsync(DateTime newDeleteTime, CancellationToken cancellationToken)
    {
        throw new NotSupportedException();
    }

    public Task<int> RemoveUnusedBlobFilesAsync(CancellationToken cancellationToken)
    {
        throw new NotSupportedException();
    }
}
