/*
 * Appends each chunk's bytes to one container file through the file service and replies to the
 * sender with a ChunkStored or ChunkStoreFailed message. The target folder is checked only when
 * the first StoreChunk arrives. A successful reply carries the database path, the stored and plain
 * lengths, and passes the origin and ref-count flag through unchanged. Once the returned write
 * position passes MaxContainerSize, the actor asks the command's dispatcher to close it. The DI
 * scope created in the constructor is disposed in PostStop.
 */
using Akka.Actor;
using Akka.DependencyInjection;
using Akka.Event;
using Dapper;
using Garrato.BlobStore.Persistence.Sqlite.Providers;
using Garrato.BlobStore.Persistence.Sqlite.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using OneOf;

namespace Garrato.BlobStore.Persistence.Sqlite.Actors;

public sealed class ChunkContainerActor : ReceiveActor
{
    /// <summary>
    /// Soft limit making containers around 200MiB
    /// </summary>
    public const long MaxContainerSize = 200L << 20;
    
    public sealed record StoreChunk(
        string Hash, 
        long Length,
        ReadOnlyMemory<byte> Data,
        IActorRef Origin,
        bool IncreaseRefCount)
    {
        /// <summary>
        /// Defaults to Nobody, so a close request sent for a command whose dispatcher was never set
        /// is dropped.
        /// </summary>
        public IActorRef Dispatcher { get; set; } = ActorRefs.Nobody;
    };

    public sealed record ChunkStored(
        string Hash,
        string ContainerPath,
        long Position,
        long StoreLength,
        long PlainLength,
        IActorRef Origin,
        bool IncreaseRefCount);
        
    public sealed record ChunkStoreFailed(
        string Hash,
        string ContainerPath,
        string Error,
        IActorRef Origin);

    private readonly string _filePath;
    private readonly string _dbPath;
    private readonly ILoggingAdapter _logger = Context.GetLogger();
    /// <summary>
    /// Stays false until the first StoreChunk is handled, which triggers the folder check.
    /// </summary>
    private bool _initialized;
    private readonly IServiceScope _scope;
    private readonly IFileService _fileService;

    public static Props Props(IDependencyResolver dependencyResolver, string filePath, string dbPath)
    {
        return dependencyResolver.Props<ChunkContainerActor>(filePath, dbPath);
    }

    public ChunkContainerActor(IServiceProvider serviceProvider, string filePath, string dbPath)
    {
        _filePath = filePath;
        _dbPath = dbPath;
        // The scope is owned by this actor and released in PostStop.
        _scope = serviceProvider.CreateScope();
        _fileService = serviceProvider.GetRequiredService<IFileService>();

        Receive<StoreChunk>(HandleStoreChunk);
    }

    protected override void PostStop()
    {
        // Dispose services
        _scope.Dispose();
    }

    private void  HandleStoreChunk(StoreChunk command)
    {
        // Make sure folder exists first time
        if (!_initialized)
        {
            // sanity check
            var isError = false;
            // A success result is ignored; an error replies with a failure and flags the command
            // so no write is attempted for it.
            _fileService.EnsureFolderExists(_filePath).Switch(_ => { },
                error =>
                {
                    HandleFolderExistsError(error.Value, command.Hash, command.Origin);
                    isError = true;
                });
            _initialized = true;
            if (isError) return; // sanity check
        }

        // The position returned by WriteChunk becomes the Position field of the success reply.
        _fileService.WriteChunk(_filePath, command.Data).Switch(
            position => HandleWriteChunkSuccess(command, position),
            error => HandleWriteChunkError(command, error.Value)
        );
    }

    private void HandleFolderExistsError(string error, string hash, IActorRef origin)
    {
        _logger.Error("An error occurred while creating chunk file in store: {Error}", error);
        var failed = new ChunkStoreFailed(hash, _filePath, error, origin);
        Sender.Tell(failed);
    }

    private void HandleWriteChunkSuccess(StoreChunk command, long position)
    {
        // StoreLength is the byte count actually written, while PlainLength is the length the
        // caller declared for the chunk.
        var info = new ChunkStored(
            command.Hash, 
            _dbPath,
            position,
            command.Data.Length,
            command.Length,
            command.Origin,
            command.IncreaseRefCount);
        Sender.Tell(info);

        // The check runs after replying, so the chunk that crosses the limit stays in this
        // container; for example, a position of 209,715,201 triggers the close.
        if (position > MaxContainerSize)
        {
            // Close container; the limit is soft, so the final size is only marginally bigger
            command
                .Dispatcher
                .Tell( new StoreChunkDispatcherActor.CloseContainer(Self));
        }
    }

    private void HandleWriteChunkError(StoreChunk command, string error)
    {
        _logger.Error("An error occurred while writhing chunk to file store: {Error}", error);
        var failed = new ChunkStoreFailed(command.Hash, _filePath, error, command.Origin);
        Sender.Tell(failed);
    }
}
