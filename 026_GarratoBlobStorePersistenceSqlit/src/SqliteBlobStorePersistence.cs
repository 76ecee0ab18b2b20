/*
 * Implements blob-store persistence by sending command messages to a database actor and turning
 * its replies into return values or exceptions. Most methods build one command, await Ask and
 * pattern-match the reply: the expected reply type gives the result, a Status.Failure rethrows its
 * Cause, and anything else becomes an InvalidOperationException. FetchChunks instead gets chunk
 * locations from the SQLite provider and reads the bytes from container files through the file
 * service, and ChunkExistsAsync also goes straight to the provider. StoreChunks sends all its asks
 * at once, while AdjustRefCountAsync and IncrementMaintenanceChunksRefCountByAsync send their
 * batches one at a time.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using Akka;
using Akka.Actor;
using Akka.Hosting;
using Garrato.BlobStore;
using Garrato.BlobStore.Configuration;
using Garrato.BlobStore.Persistence.Sqlite.Actors;
using static Garrato.BlobStore.Persistence.Sqlite.Actors.Commands;
using static Garrato.BlobStore.Persistence.Sqlite.Actors.Responses;
using Garrato.BlobStore.Persistence.Sqlite.Providers;
using Garrato.BlobStore.Persistence.Sqlite.Services;
using OneOf;
using OneOf.Types;
using Success = Garrato.BlobStore.Persistence.Sqlite.Actors.Responses.Success;

namespace Garrato.BlobStore.Persistence.Sqlite;

public class SqliteBlobStorePersistence : IBlobStorePersistence
{
    private readonly ISqliteProvider _sqliteProvider;
    private readonly IFileService _fileService;
    private readonly BlobStoreOptions _blobStoreOptions;
    /// <summary>
    /// Resolved once in the constructor from the IRequiredActor wrapper; every actor-backed method
    /// sends to this same reference.
    /// </summary>
    private readonly IActorRef _databaseActor;

    public SqliteBlobStorePersistence(IRequiredActor<DatabaseActor> databaseActor,
        ISqliteProvider sqliteProvider,
        IFileService fileService,
        BlobStoreOptions blobStoreOptions)
    {
        _sqliteProvider = sqliteProvider;
        _fileService = fileService;
        _blobStoreOptions = blobStoreOptions;
        _databaseActor = databaseActor.ActorRef;
    }

    /// <summary>
    /// Gets its result by firing one ask per chunk and then waiting for all of them, so the actor
    /// gets every command without waiting for earlier replies; failure replies are collected rather
    /// than ending the loop early.
    /// </summary>
    public async Task StoreChunks(IEnumerable<ByteChunk> chunks, bool increaseRefCount, CancellationToken cancellationToken)
    {
        // ToList enumerates the chunk sequence once. The HashOfHash is taken ready-made from each
        // chunk, unlike StoreChunkAsync, which derives it from a plain hash.
        var storeCommands = chunks
            .Select(chunk => new StoreChunk(chunk.ChunkInformation.HashOfHash,
                chunk.ChunkInformation.Length,
                chunk.Data.Memory,
                increaseRefCount))
            .ToList();

        var tasks = storeCommands
            .Select(command => _databaseActor.Ask(command))
            .ToList();

        var exceptions = new List<Exception>();
        
        // WhenAny returns whichever ask finished first, and it is removed so it is not picked
        // again. Awaiting it a second time yields its reply. A reply that is Status.Failure is
        // recorded and any other reply is ignored, but a faulted ask task rethrows here and ends
        // the loop.
        while (tasks.Any())
        {
            var task = await Task.WhenAny(tasks);
            tasks.Remove(task);
            if (await task is Status.Failure failure)
            {
                exceptions.Add(failure.Cause);
            }
        }
        
        // With no chunks, or with no failures, the method returns normally. Example: five chunks
        // with two Status.Failure replies throw one AggregateException holding the two causes.
        if (exceptions.Count > 0)
        {
            throw new AggregateException(exceptions);
        }
    }

    public Task StoreChunkAsync(string hash, ReadOnlyMemory<byte> data, long length, bool increaseRefCount,
        CancellationToken cancellationToken)
    {
        // The caller passes the plain hash, and the stored key is HashingTools.CreateHashOfHash of
        // it. The ask is typed to expect Done and forwards the caller's cancellation token.
        var cmd = new StoreChunk(HashingTools.CreateHashOfHash(hash), length, data, increaseRefCount);
        return _databaseActor.Ask<Done>(cmd, cancellationToken);
    }

    /// <summary>
    /// The hash is sent unchanged. The level is never sent to the actor; it is only copied into the
    /// returned ChunkInformation or into ChunkNotFoundException.
    /// </summary>
    public async Task<ByteChunk> FetchChunk(string hash, short level = 0)
    {
        var command = new FetchChunk(hash);

        var result = await _databaseActor.Ask(command);

        return result switch
        {
            FetchedChunk chunkResponse => CreateChunkObject(chunkResponse, hash, level),
            ChunkNotFound => throw new ChunkNotFoundException(hash, level),
            Status.Failure { Cause: { } e } => throw e,
            _ => throw new InvalidOperationException("Unexpected response")
        };
    }
    
    /// <summary>
    /// Streams lazily: each location the provider yields leads to one file read and one yielded
    /// chunk, in provider order. The database actor is not involved.
    /// </summary>
    public async IAsyncEnumerable<ByteChunk> FetchChunks(IEnumerable<string> chunks)
    {
        // A null store path becomes an empty string, so Path.Combine returns the container's
        // partial path unchanged.
        string chunkContainerPath = _blobStoreOptions.ChunkStorePath ?? "";

        await foreach (var chunkPosition in _sqliteProvider.GetChunkLocations(chunks))
        {
            // Forward slashes are replaced after combining. Example: "store" and "ab/cd.bin"
            // combine to "store/ab/cd.bin" or "store\ab/cd.bin" depending on the platform, and
            // both end up as "store\ab\cd.bin".
            var combine = Path.Combine(chunkContainerPath, chunkPosition.PartialPathToContainer).Replace('/', '\\');
            var resultMemoryBufferOrErrorString = await _fileService.GetChunkAsync(combine,
                chunkPosition.Offset,
                chunkPosition.Length);

            // The error branch of the file service result is thrown as a plain Exception carrying
            // its Value text, which ends the enumeration at that chunk.
            var memoryBuffer = resultMemoryBufferOrErrorString.Match(buffer => buffer, error => throw new Exception(error.Value));

            // Locations carry no level, so -1 is recorded. The reported length is ChunkLength,
            // while the read used Offset and Length.
            yield return new ByteChunk(memoryBuffer, new ChunkInformation(chunkPosition.Hash, -1, chunkPosition.ChunkLength));
        }
    }

    /// <summary>
    /// Pairs the fetched bytes with the caller's hash and level; the length comes from the reply's
    /// PlainLength.
    /// </summary>
    private static ByteChunk CreateChunkObject(FetchedChunk chunkResponse, string dataHash, short level)
    {
        return new ByteChunk(chunkResponse.Data,
            new ChunkInformation(dataHash, level, chunkResponse.PlainLength));
    }

    public IAsyncEnumerable<string> ChunkExistsAsync(string[] hashes, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        return _sqliteProvider.CheckChunkExistenceAsync(hashes);
    }

    public async Task StoreTopHashAsync(Guid topHashId,
        short level,
        string hash,
        long totalLength,
        CancellationToken cancellationToken)
    {
        var cmd = new StoreTopHash(topHashId, level, hash, totalLength);
        await _databaseActor.Ask<Done>(cmd);
    }

    public async Task<OneOf<BlobInformation, NotFound>> GetBlobInformationAsync(Guid blobStoreId,
        CancellationToken cancellationToken)
    {
        var command = new FetchBlobInformation(blobStoreId);

        var result = await _databaseActor.Ask(command, cancellationToken);

        // Maps the actor's BlobInformation record onto the persistence BlobInformation type; a
        // null AssumedLength becomes 0. TopKeyNotFound is reported as NotFound rather than thrown.
        return result switch
        {
            Actors.Commands.BlobInformation blobInformation => (OneOf<BlobInformation, NotFound>)new
                Garrato.BlobStore.Persistence.BlobInformation(blobInformation.BlobStoreId,
                    blobInformation.BlobKey,
                    blobInformation.BlobLevel,
                    blobInformation.AssumedLength.GetValueOrDefault()),
            TopKeyNotFound => new NotFound(),
            Status.Failure { Cause: {} e } => throw e,
            _ => throw new InvalidOperationException("Unexpected response")
        };
    }
    
    public async Task<ChunkInfo[]> GetChunkInformationAsync(IEnumerable<string> hashes)
    {
        // The hashes are materialised into an ImmutableArray before sending, and the reply is
        // expected to be a ChunkInfo array.
        var command = new FetchChunkInformation(hashes.ToImmutableArray());

        return await _databaseActor.Ask<ChunkInfo[]>(command);
    }

    /// <summary>
    /// Reads the hashes in groups of 128 and sends one AdjustRefCount per group, waiting for each
    /// reply before reading on.
    /// </summary>
    public async Task AdjustRefCountAsync(IAsyncEnumerable<string> hashes, short count, bool updateDeleteTime, CancellationToken cancellationToken)
    {
        // Lives for the whole call, so a hash is adjusted at most once even when it repeats across
        // groups. Example: "a","b","a" sends only "a" and "b". A group made only of repeats is
        // still sent, as an empty array.
        var hashAdded = new HashSet<string>();
        await foreach (var hashesBatch in hashes.Grouped(128).WithCancellation(cancellationToken))
        {
            var command = new AdjustRefCount(hashesBatch.Where(hash => hashAdded.Add(hash)).ToArray(), count, updateDeleteTime);

            var result = await _databaseActor.Ask(command, cancellationToken);

            // The first reply that is not Done throws. Groups sent before it have already been
            // applied.
            if (result is not Done)
            {
                throw result is Status.Failure { Cause: { } e }
                    ? e
                    : new InvalidOperationException("Unexpected response");
            }
        }

    }
    
    public async IAsyncEnumerable<TopKeyExternalKey> GetAllTopKeyInformationAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var cmd = new Actors.Commands.FetchAllTopKeyInformation();

        // The whole list arrives in one reply and is then yielded item by item, exposing only each
        // entry's external key.
        object response = await _databaseActor.Ask(cmd, cancellationToken);
        if (response is Actors.Responses.FetchAllTopKeyInformation topKeys)
        {
            foreach (var topKeyDto in topKeys.TopKeyInformationDtos)
            {
                yield return new TopKeyExternalKey(topKeyDto.ExternalKey);
            }
        }
        else if (response is Status.Failure failure)
        {
            throw failure.Cause;
        }
        else
        {
            throw new InvalidOperationException("Unexpected response");
        }
    }

    public async Task<int> SetNonMaintenanceChunksRefCountToAsync(int refCount, CancellationToken cancellationToken)
    {
        var command = new SetNonMaintenanceChunksRefCountTo(refCount);

        var result = await _databaseActor.Ask(command, cancellationToken);

        return result switch
        {
            Success { NumberOfRowsAffected: var numberOfRowsAffected } => numberOfRowsAffected,
            Status.Failure { Cause: {} e} => throw e,
            _ => throw new InvalidOperationException("Unexpected response")
        };
    }

    /// <summary>
    /// Sends each incoming batch as its own command in sequence and sums the affected-row counts.
    /// Example: batches touching 3 and 5 rows return 8. A failure in a later batch throws, and the
    /// partial sum is not returned.
    /// </summary>
    public async Task<int> IncrementMaintenanceChunksRefCountByAsync(IAsyncEnumerable<IEnumerable<string>> hashes, int changeAmount, CancellationToken cancellationToken)
    {
        int totalCount = 0;
        await foreach (var hashesBatch in hashes)
        {
            var command = new IncrementMaintenanceChunksRefCountBy(hashesBatch, changeAmount);
            var result = await _databaseActor.Ask(command, cancellationToken);
            totalCount += result switch
            {
                Success { NumberOfRowsAffected: var numberOfRowsAffected } => numberOfRowsAffected,
                Status.Failure { Cause: { } e } => throw e,
                _ => throw new InvalidOperationException("Unexpected response")
            };
        }

        return totalCount;

    }

    public async Task<int> UpdateMaintenanceChunkRefCountBackToNormalAsync(int maintenanceChunkRefCount, CancellationToken cancellationToken)
    {
        var command = new UpdateMaintenanceChunkRefCountBackToNormal(maintenanceChunkRefCount);

        var result =await _databaseActor.Ask(command, cancellationToken);

        return result switch
        {
            Success { NumberOfRowsAffected: var numberOfRowsAffected } => numberOfRowsAffected,
            Status.Failure { Cause: {} e} => throw e,
            _ => throw new InvalidOperationException("Unexpected response")
        };
        
    }

    public async Task<int> RemoveZeroRefCountChunksAsync(CancellationToken cancellationToken)
    {
        var command = new RemoveZeroRefCountChunks();
        
        var result = await _databaseActor.Ask(command, cancellationToken);

        return result switch
        {
            Success { NumberOfRowsAffected: var numberOfRowsAffected } => numberOfRowsAffected,
            Status.Failure { Cause: { } e } => throw e,
            _ => throw new InvalidOperationException("Unexpected response")
        };
    }

    public async Task<int> SetTopKeyDeleteTimeAsync(Guid[] blobStoreFileIdsFilter, DateTime? greaterThanDeleteDateFilter,
        DateTime? newDeleteDate, CancellationToken cancellationToken)
    {
        // The id filter and both dates are forwarded as given; a null date value goes to the actor
        // unchanged.
        var command = new SetTopKeyDeleteTime(blobStoreFileIdsFilter, greaterThanDeleteDateFilter, newDeleteDate);
        
        var result = await _databaseActor.Ask(command, cancellationToken);

        return result switch
        {
            Success { NumberOfRowsAffected: var numberOfRowsAffected } => numberOfRowsAffected,
            Status.Failure { Cause: { } e } => throw e,
            _ => throw new InvalidOperationException("Unexpected response")
        };
    }

    public async IAsyncEnumerable<BlobInfoEx> ListBlobs(int count)
    {
        var command = new ListBlobs(count);

        var result = await _databaseActor.Ask(command);

        // The full array is received before anything is yielded, so a failure reply throws on the
        // first MoveNext.
        var blobs = result switch
        {
            BlobInfoEx[] blobArray => blobArray,
            Status.Failure { Cause: {} e } => throw e,
            _ => throw new InvalidOperationException("Unexpected response")
        };

        foreach (var blob in blobs)
        {
            yield return blob;
        }
    }

    public async Task<int> DeleteTopKeysAsync(DateTime lessEqualDeleteTimeFilter, CancellationToken cancellationToken)
    {
        var command = new DeleteTopKeys(lessEqualDeleteTimeFilter);
        
        var result = await _databaseActor.Ask(command, cancellationToken);

        return result switch
        {
            Success { NumberOfRowsAffected: var numberOfRowsAffected } => numberOfRowsAffected,
            Status.Failure { Cause: { } e } => throw e,
            _ => throw new InvalidOperationException("Unexpected response")
        };
    }

    public async Task<int> SetDeleteTimeOfZeroRefCountChunksAsync(DateTime newDeleteTime, CancellationToken cancellationToken)
    {
        var command = new SetDeleteTimeOfZeroRefCountChunks(newDeleteTime);
        
        var result = await _databaseActor.Ask(command, cancellationToken);

        return result switch
        {
            Success { NumberOfRowsAffected: var numberOfRowsAffected } => numberOfRowsAffected,
            Status.Failure { Cause: { } e } => throw e,
            _ => throw new InvalidOperationException("Unexpected response")
        };
    }

    public async Task<int> RemoveUnusedBlobFilesAsync(CancellationToken cancellationToken)
    {
        var response = await _databaseActor.Ask(new RemoveUnusedBlobFiles(), cancellationToken);

        // Unlike the other maintenance calls, the expected reply is RemovedUnusedBlobFiles, and
        // its FilesRemovedCount is the result.
        return response switch
        {
            RemovedUnusedBlobFiles removedUnusedBlobFiles => removedUnusedBlobFiles.FilesRemovedCount,
            Status.Failure failure => throw failure.Cause,
            _ => throw new InvalidOperationException("Unexpected response from DatabaseActor")
        };
    }
}
