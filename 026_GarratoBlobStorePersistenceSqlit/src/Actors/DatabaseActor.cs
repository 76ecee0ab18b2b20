/*
 * Serves blob-store database requests as an actor, mapping most commands to one call on the SQLite
 * provider and answering the sender with a result, Done or Status.Failure. Chunk bytes are not
 * handled here. Writes go to a child store dispatcher, and the outcome comes back as ChunkStored
 * or ChunkStoreFailed before any row is written. Fetches are resolved to a location here and
 * handed to a child fetch dispatcher together with the requester. Truncation rewrites a container
 * file without its zero-refcount chunks, shifts the surviving offsets and repoints rows in one
 * transaction, then deletes the old file. The provider lives in a scope that this actor owns and
 * disposes when it stops.
 */
using Akka.Actor;
using Akka.DependencyInjection;
using Akka.Event;
using Garrato.BlobStore.Actors;
using Garrato.BlobStore.Configuration;
using Garrato.BlobStore.Persistence.Sqlite.Providers;
using Garrato.BlobStore.Persistence.Sqlite.Services;
using Microsoft.Extensions.DependencyInjection;
using System.Diagnostics;
using static Garrato.BlobStore.Persistence.Sqlite.Actors.ChunkContainerActor;
using static Garrato.BlobStore.Persistence.Sqlite.Actors.FetchChunkDispatcherActor;

namespace Garrato.BlobStore.Persistence.Sqlite.Actors;

public sealed class DatabaseActor : ReceiveActor
{
    private readonly ILoggingAdapter _logger = Akka.Event.Logging.GetLogger(Context);
    /// <summary>
    /// Scope created per actor instance; the SQLite provider is resolved from it so its lifetime
    /// ends when PostStop disposes the scope.
    /// </summary>
    private readonly IServiceScope _scope;
    private readonly IFileService _fileService;
    private readonly BlobStoreOptions _configuration;
    private readonly ISqliteProvider _dbProvider;
    /// <summary>
    /// Children created under this actor's context, so they stop with it; the fetch dispatcher
    /// receives resolved locations plus the requester, the store dispatcher receives chunk writes
    /// and answers the path queries used by TruncateChunk.
    /// </summary>
    private readonly IActorRef _fetchChunkDispatcher;
    private readonly IActorRef _storeChunkDispatcher;

    public DatabaseActor(IServiceProvider serviceProvider, IActorFactory actorFactory, IFileService fileService)
    {
        _scope = serviceProvider.CreateScope();
        _fileService = fileService;
        _configuration = serviceProvider.GetRequiredService<BlobStoreOptions>();
        _fetchChunkDispatcher = actorFactory.CreateActor<FetchChunkDispatcherActor>(Context, "fetch-chunk-dispatcher");
        _storeChunkDispatcher = actorFactory.CreateActor<StoreChunkDispatcherActor>(Context, "store-chunk-dispatcher");
        _dbProvider = _scope.ServiceProvider.GetRequiredService<ISqliteProvider>();

        // StoreChunk, ChunkStored and ChunkStoreFailed form a two-step write: the bytes go to the
        // store dispatcher first and the database row is written only on ChunkStored.
        Receive<Commands.StoreChunk>(HandleStoreChunk);
        Receive<ChunkStored>(HandleChunkStored);
        Receive<ChunkStoreFailed>(HandleChunkStoreFailed);
        Receive<Commands.FetchChunk>(HandleFetchChunk);
        Receive<Commands.StoreTopHash>(HandleStoreTopHash);
        Receive<Commands.FetchBlobInformation>(HandleFetchBlobInformation);
        Receive<Commands.CheckChunkExistence>(HandleCheckChunkExistence);
        Receive<Commands.FetchChunkInformation>(HandleFetchChunkInformation);
        Receive<Commands.AdjustRefCount>(HandleIncrementRefCount);
        Receive<Commands.FetchAllTopKeyInformation>(HandleFetchAllTopKeyInformation);
        Receive<Commands.SetNonMaintenanceChunksRefCountTo>(HandleSetNonMaintenanceChunksRefCountTo);
        Receive<Commands.IncrementMaintenanceChunksRefCountBy>(HandleIncrementMaintenanceChunksRefCountBy);
        Receive<Commands.UpdateMaintenanceChunkRefCountBackToNormal>(HandleUpdateMaintenanceChunkRefCountBackToNormal);
        // With ReceiveAsync the actor takes no other message until the truncation run finishes, so
        // no other command can change chunk rows between the file copy and the offset updates.
        ReceiveAsync<Commands.RemoveZeroRefCountChunks>(HandleRemoveZeroRefCountChunks);
        Receive<Commands.SetTopKeyDeleteTime>(HandleSetTopKeyDeleteTime);
        Receive<Commands.ListBlobs>(HandleListBlobs);
        Receive<Commands.DeleteTopKeys>(HandleDeleteTopKeys);
        Receive<Commands.SetDeleteTimeOfZeroRefCountChunks>(HandleSetDeleteTimeOfZeroRefCountChunks);
        Receive<Commands.RemoveUnusedBlobFiles>(HandleRemoveUnusedBlobFiles);
    }

    /// <summary>
    /// Passes the hashes and delete-time flag straight to the provider and replies Done, or
    /// Status.Failure carrying the exception so that an Ask on this actor faults.
    /// </summary>
    private void HandleIncrementRefCount(Commands.AdjustRefCount obj)
    {
        try
        {
            _dbProvider.IncrementRefCount(obj.Hashes, obj.UpdateDeleteTime);
            Sender.Tell(Akka.Done.Instance);
        }
        catch (Exception ex)
        {
            Sender.Tell(new Status.Failure(ex));
        }
    }

    protected override void PostStop()
    {
        // Disposing the scope releases the provider resolved from it.
        _scope.Dispose();
    }

    private void HandleListBlobs(Commands.ListBlobs command)
    {
        try
        {
            // Each row becomes a BlobInfoEx: the external key bytes become a Guid string, level
            // and assumed length are narrowed to int, and a null delete time stays null; a key
            // that is not 16 bytes makes the Guid constructor throw, which is answered as a
            // failure.
            var expandedBlobs = _dbProvider.ListBlobs(command.Count)
                .Select(i => new BlobInfoEx
                (
                    new Guid(i.ExternalKey).ToString(),
                    i.BlobKey,
                    (int)i.BlobLevel,
                    DateTimeOffsetUtilities.Parse(i.LastAccessTime),
                    i.DeleteTime == null ? null : DateTimeOffsetUtilities.Parse(i.DeleteTime),
                    (int)i.AssumedLength
                )).ToArray();
            Sender.Tell(expandedBlobs);
        }
        catch (Exception ex)
        {
            // Unlike most handlers here, the failure is also logged.
            Sender.Tell(new Status.Failure(ex));
            _logger.Error(ex, "Failed to list blobs");
        }
    }

    private void HandleStoreChunk(Commands.StoreChunk command)
    {
        _logger.Debug("Storing chunk " + command.Hash);
        // Sender is captured as the origin because the reply is sent later from the ChunkStored or
        // ChunkStoreFailed handler, when Sender no longer refers to this requester.
        var storeChunk = new StoreChunk(command.Hash, command.Length, command.Data, Sender, command.IncreaseRefCount);
        _storeChunkDispatcher.Tell(storeChunk);
    }

    private void HandleChunkStored(ChunkStored command)
    {
        try
        {
            // The row records where the dispatcher put the data (container path, position, stored
            // and plain length); a database failure is reported to the origin, not to the
            // dispatcher.
            _dbProvider.StoreChunk(command.Hash, command.ContainerPath, command.Position, command.StoreLength, command.PlainLength, command.IncreaseRefCount);
            command.Origin.Tell(Akka.Done.Instance);
            _logger.Debug("Stored chunk " + command.Hash);
        }
        catch (Exception ex)
        {
            command.Origin.Tell(new Akka.Actor.Status.Failure(ex));
            _logger.Error(ex, "Failed to store chunk {Hash}", command.Hash);
        }
    }

    private void HandleChunkStoreFailed(ChunkStoreFailed command)
    {
        // No exception detail is carried; the origin gets a generic failure naming the hash.
        command.Origin.Tell(new Status.Failure(new Exception("Failed to store chunk " + command.Hash)));
    }

    private void HandleFetchChunk(Commands.FetchChunk command)
    {
        try
        {
            _logger.Debug("Fetching chunk " + command.Hash);
            // If a location is found, it goes to the fetch dispatcher together with the original
            // Sender, which answers the requester directly; if it is missing, ChunkNotFound is
            // replied here as a normal message rather than as a failure.
            _dbProvider.GetChunkLocation(command.Hash)
                .Switch(
                    position =>
                    {
                        var cmd = new FetchChunk(position.PartialPathToContainer, position.Offset, position.Length, position.ChunkLength, command.Hash, Sender);
                        _fetchChunkDispatcher.Tell(cmd);
                    },
                    _ => Sender.Tell(new ChunkNotFound(command.Hash)));
        }
        catch (Exception ex)
        {
            Sender.Tell(new Status.Failure(ex));
        }
    }

    private void HandleStoreTopHash(Commands.StoreTopHash command)
    {
        try
        {
            _dbProvider.StoreTopKey(command.TopHashId, command.Hash, command.Level, command.TotalLength);
            Sender.Tell(Akka.Done.Instance);
        }
        catch (Exception ex)
        {
            Sender.Tell(new Status.Failure(ex));
        }
    }

    private void HandleFetchBlobInformation(Commands.FetchBlobInformation command)
    {
        try
        {
            _dbProvider.FetchTopKey(command)
            .Switch(key =>
                {
                    // Timestamps that do not parse become MinValue for create and access time and
                    // null for delete time, so a bad stored value never fails the request.
                    var createTime = DateTimeOffsetUtilities.TryParse(key.CreateTime, out var tmpCrtTime) ? tmpCrtTime : DateTimeOffset.MinValue;
                    var lastAccessTime = DateTimeOffsetUtilities.TryParse(key.LastAccessTime, out var tmpLastAccTime) ? tmpLastAccTime : DateTimeOffset.MinValue;
                    DateTimeOffset? deleteTime = DateTimeOffsetUtilities.TryParse(key.DeleteTime, out var tmpDelTime) ? tmpDelTime : null;
                    var blobInfo = new Commands.BlobInformation(command.BlobStoreId, key.BlobKey, key.BlobLevel, createTime, lastAccessTime, deleteTime, key.AssumedLength);
                    Sender.Tell(blobInfo);

                }, _ =>
                {
                    // A missing top key is a normal reply, not Status.Failure.
                    Sender.Tell(new Commands.TopKeyNotFound());
                });
        }
        catch (Exception ex)
        {
            Sender.Tell(new Status.Failure(ex));
        }
    }

    private void HandleCheckChunkExistence(Commands.CheckChunkExistence command)
    {
        try
        {
            var response = _dbProvider.CheckChunkExistence(command.Hashes);
            Sender.Tell(new Commands.CheckChunkExistenceResult(response));
        }
        catch (Exception ex)
        {
            Sender.Tell(new Status.Failure(ex));
        }
    }

    private void HandleFetchChunkInformation(Commands.FetchChunkInformation commands)
    {
        try
        {
            var response = _dbProvider.FetchChunkInformation(commands.Hashes);
            Sender.Tell(response);
        }
        catch (Exception ex)
        {
            Sender.Tell(new Status.Failure(ex));
        }
    }

    private void HandleFetchAllTopKeyInformation(Commands.FetchAllTopKeyInformation command)
    {
        try
        {
            var response = _dbProvider.FetchAllTopKey();
            Sender.Tell(new Responses.FetchAllTopKeyInformation(response));
        }
        catch (Exception ex)
        {
            Sender.Tell(new Status.Failure(ex));
        }
    }

    private void HandleSetNonMaintenanceChunksRefCountTo(Commands.SetNonMaintenanceChunksRefCountTo command)
    {
        try
        {
            var response = _dbProvider.SetNonMaintenanceChunksRefCountTo(command.RefCount);
            // The provider's return value is sent back wrapped in Responses.Success.
            Sender.Tell(new Responses.Success(response));
        }
        catch (Exception ex)
        {
            Sender.Tell(new Status.Failure(ex));
        }
    }

    private void HandleIncrementMaintenanceChunksRefCountBy(Commands.IncrementMaintenanceChunksRefCountBy command)
    {
        try
        {
            var response = _dbProvider.IncrementMaintenanceChunksRefCountBy(command.BlobKeys, command.ChangeAmount);
            Sender.Tell(new Responses.Success(response));
        }
        catch (Exception ex)
        {
            Sender.Tell(new Status.Failure(ex));
        }
    }

    private void HandleUpdateMaintenanceChunkRefCountBackToNormal(Commands.UpdateMaintenanceChunkRefCountBackToNormal command)
    {
        try
        {
            var response = _dbProvider.UpdateMaintenanceChunkRefCountBackToNormal(command.MaintenanceChunkRefCount);
            Sender.Tell(new Responses.Success(response));
        }
        catch (Exception ex)
        {
            Sender.Tell(new Status.Failure(ex));
        }
    }

    private async Task HandleRemoveZeroRefCountChunks(Commands.RemoveZeroRefCountChunks command)
    {
        try
        {
            // Expired zero-refcount chunks are grouped by container path so each container file is
            // rewritten once. Example: chunks A and B in c1 and C in c2 give two truncations and a
            // reply of 3 if both succeed.
            var groupedZeroRefdbChunks = _dbProvider.GetZeroRefCountExpiredDeleteTimeChunks()
                .GroupBy(c => c.PartialPathToContainer)
                .ToDictionary(c => c.Key, c => c.ToList());
            int removedEphemeralChunkCount = 0;
            foreach (var item in groupedZeroRefdbChunks.Keys.Select((v, i) => new { v, i }))
            {
                _logger.Info($"Truncating ({item.i + 1} of {groupedZeroRefdbChunks.Count}) chunk file path:{item.v} with known {groupedZeroRefdbChunks[item.v].Count} zero refcount chunks.");
                // Containers are truncated one after another; one that is skipped or fails adds 0
                // and the loop moves on to the next.
                removedEphemeralChunkCount += await TruncateChunk(item.v, groupedZeroRefdbChunks[item.v]);
            }
            Sender.Tell(new Responses.Success(removedEphemeralChunkCount));
        }
        catch (Exception ex)
        {
            Sender.Tell(new Status.Failure(ex));
        }
    }

    private async Task<int> TruncateChunk(string partialOriginalFilePath, List<ChunkPositionDto> zeroRefChunks)
    {
        // The store dispatcher turns the partial path into the existing file's full path and
        // produces a fresh path for the rewritten file; each result carries a disk path and the
        // partial path stored in the database.
        var originalChunkFilePaths = await _storeChunkDispatcher.Ask<StoreChunkDispatcherActor.ChunkFilePaths>(new StoreChunkDispatcherActor.ConvertPartialToFullChunkFilePath(partialOriginalFilePath));
        var truncatedChunkFilePaths = await _storeChunkDispatcher.Ask<StoreChunkDispatcherActor.ChunkFilePaths>(new StoreChunkDispatcherActor.GenerateChunkFilepath());

        //200MiB = 1024*1024*200
        if (_fileService.CheckAvailableFreeSpace(truncatedChunkFilePaths.FilePath) <= 200 * 1024 * 1024)
        {
            _logger.Warning($"Not enough free space to truncate chunks located in {originalChunkFilePaths}, aborting.");
            // Skipping leaves the original file and its rows untouched.
            return 0;
        }

        // Records whether the transaction committed, which decides in the catch block whether the
        // new file may be deleted.
        var committed = false;
        try
        {
            var processedChunks = 0;
            _fileService.EnsureFolderExists(truncatedChunkFilePaths.FilePath);
            // The copy drops the zero-ref byte ranges, so each surviving chunk moves down by the
            // total length of the dropped ranges before it.
            _fileService.CopyWithoutParts(originalChunkFilePaths.FilePath, truncatedChunkFilePaths.FilePath, zeroRefChunks);

            //Update db chunk locations and remove zero ref chunks from db
            using (var transaction = _dbProvider.BeginTransaction())
            {
                var lastLogged = DateTime.MinValue;
                var runningOffsetDecrease = 0;
                // Offsets are decreased once per packed range rather than once per chunk, so
                // adjacent dead chunks cost a single update.
                var orderedZeroRefChunks = OrderAndPackContinuousChunks(zeroRefChunks).ToArray();
                for (var c = 0; c < orderedZeroRefChunks.Length; c++)
                {
                    var currentChunk = orderedZeroRefChunks[c];
                    // Each update covers rows from this range's start up to the next range's
                    // start, or with no upper end for the last range, and subtracts the total
                    // dropped so far. Example: ranges (0,15) and (30,4) give a decrease of 15 for
                    // offsets 0 to 30 and of 19 from 30 on, so a live chunk at 20 moves to 5 and
                    // one at 40 moves to 21.
                    var offsetIncreaseMax = c + 1 < orderedZeroRefChunks.Length ? orderedZeroRefChunks[c + 1].Offset : long.MaxValue;
                    runningOffsetDecrease += currentChunk.Length;
                    _dbProvider.DecreaseChunkOffset(transaction, originalChunkFilePaths.PartialDbPath, currentChunk.Offset, offsetIncreaseMax, runningOffsetDecrease);

                    // Progress is logged at most about every five seconds and once for the last
                    // range; the first range always logs because lastLogged starts at MinValue.
                    if ((DateTime.UtcNow - lastLogged).TotalSeconds > 5 || c == orderedZeroRefChunks.Length - 1)
                    {
                        _logger.Info($"Decreasing db chunk offsets ({processedChunks + 1} of {orderedZeroRefChunks.Length}) for:{partialOriginalFilePath}");
                        lastLogged = DateTime.UtcNow;
                    }

                    processedChunks += 1;
                }

                // All rows of the old container, dead ones included, are repointed to the new file
                // in the same transaction, so offsets and path change together.
                _dbProvider.UpdateChunkPartialPathToContainer(
                    transaction,
                    partialOriginalFilePath,
                    truncatedChunkFilePaths.PartialDbPath);

                _dbProvider.CommitTransaction(transaction);
                committed = true;
            }

            // After commit the dead rows, now pointing at the new path with stale offsets, are
            // removed first, and the original is deleted last.
            _dbProvider.DeleteZeroRefCountChunksWithPartialPathToContainerEqualTo(truncatedChunkFilePaths.PartialDbPath);
            _fileService.Delete(originalChunkFilePaths.FilePath);

            // Counts the original zero-ref records, not the packed ranges.
            return zeroRefChunks.Count;
        }
        catch (Exception ex)
        {
            // On failure before commit only the partial new file is removed, and the original and
            // its rows stay as they were. After commit the new file is kept, since rows point at it.
            if (!committed)
                _fileService.Delete(truncatedChunkFilePaths.FilePath);
            _logger.Warning(ex, $"Truncation of chunks file '{partialOriginalFilePath}' aborted due to unhandled exception.");
            return 0;
        }
    }

    /// <summary>
    /// Sorts ranges by offset and merges each range that starts exactly where the previous one
    /// ends. Example: (0,10), (10,5), (30,4) yield (0,15) and (30,4); an empty input yields
    /// nothing, and overlapping ranges are not merged.
    /// </summary>
    private IEnumerable<ChunkPositionDto> OrderAndPackContinuousChunks(IEnumerable<ChunkPositionDto> zeroRefChunks)
    {
        ChunkPosition? currentChunk = null;
        foreach (var nextChunk in zeroRefChunks.OrderBy(c => c.Offset))
        {
            if (currentChunk == null)
                currentChunk = new ChunkPosition { Offset = nextChunk.Offset, Length = nextChunk.Length };
            else if (nextChunk.Offset == currentChunk.Offset + currentChunk.Length)
                currentChunk.Length += nextChunk.Length;
            else
            {
                yield return new ChunkPositionDto { Offset = currentChunk.Offset, Length = currentChunk.Length };
                currentChunk = new ChunkPosition { Offset = nextChunk.Offset, Length = nextChunk.Length };
            }
        }

        if (currentChunk != null)
            yield return new ChunkPositionDto { Offset = currentChunk.Offset, Length = currentChunk.Length };
    }

    /// <summary>
    /// Mutable accumulator so a run's length can grow while merging; the results are copied into
    /// ChunkPositionDto.
    /// </summary>
    private class ChunkPosition
    {
        public long Offset { get; set; }
        public int Length { get; set; }
    }

    private void HandleSetTopKeyDeleteTime(Commands.SetTopKeyDeleteTime command)
    {
        try
        {
            // Passes the file-id filter, the delete-date threshold and the new date unchanged; the
            // reply carries the provider's result.
            var response = _dbProvider.SetTopKeyDeleteTime(command.BlobStoreFileIdsFilter, command.GreaterThanDeleteDateFilter, command.NewDeleteDate);
            Sender.Tell(new Responses.Success(response));
        }
        catch (Exception ex)
        {
            Sender.Tell(new Status.Failure(ex));
        }
    }

    private void HandleDeleteTopKeys(Commands.DeleteTopKeys command)
    {
        try
        {
            var response = _dbProvider.DeleteTopKeys(command.LessEqualDeleteTimeFilter);
            Sender.Tell(new Responses.Success(response));
        }
        catch (Exception ex)
        {
            Sender.Tell(new Status.Failure(ex));
        }
    }

    private void HandleSetDeleteTimeOfZeroRefCountChunks(Commands.SetDeleteTimeOfZeroRefCountChunks command)
    {
        try
        {
            var response = _dbProvider.SetDeleteTimeOfZeroRefCountChunks(command.newDeleteTime);
            Sender.Tell(new Responses.Success(response));
        }
        catch (Exception ex)
        {
            Sender.Tell(new Status.Failure(ex));
        }
    }

    private void HandleRemoveUnusedBlobFiles(Commands.RemoveUnusedBlobFiles command)
    {
        try
        {
            var dbChunkFilePaths = _dbProvider.GetDistinctBlobsPartialPathToContainers();
            // A missing ChunkStorePath is treated as an empty string and passed to ListFiles as it
            // is.
            var chunkStorePath = _configuration.ChunkStorePath ?? "";
            // Keeps only the .data files whose path does not end with any database container path;
            // each disk file is compared against every database path.
            var onlyDiskChunkStoreFiles = _fileService.ListFiles(chunkStorePath, "*.data", true)
                .Where(f => !dbChunkFilePaths.Any(db => f.EndsWith(db))) //We use EndsWith since the partial path to container is contained in chunkFileName with potential some extra symbols at the start due to existing base chunk store path
                .ToList();

            int removedOnDiskOnlyBlobs = 0;
            foreach (var fileToDelete in onlyDiskChunkStoreFiles)
            {
                // A file that cannot be deleted is logged and skipped, so one failure does not
                // stop the rest and the reply counts only successful deletions.
                try
                {
                    _fileService.Delete(fileToDelete);
                    removedOnDiskOnlyBlobs++;
                }
                catch (Exception ex)
                {
                    _logger.Warning(ex, "Could not delete unused chunk file '" + fileToDelete + "'.");
                }
            }

            Sender.Tell(new Responses.RemovedUnusedBlobFiles(removedOnDiskOnlyBlobs));
        }
        catch (Exception ex)
        {
            Sender.Tell(new Status.Failure(ex));
        }
    }

    /// <summary>
    /// Builds Props through the dependency resolver, passing actorFactory explicitly while the
    /// service provider and file service come from the container.
    /// </summary>
    public static Props Props(IDependencyResolver dependencyResolver, IActorFactory actorFactory)
    {
        return dependencyResolver.Props<DatabaseActor>(actorFactory);
    }
}
