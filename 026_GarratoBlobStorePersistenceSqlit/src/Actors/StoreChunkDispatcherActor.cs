/*
 * An Akka actor that hands incoming chunks to a single child chunk-container actor and answers
 * requests for chunk file paths. The first StoreChunk creates the container with a fresh path, and
 * later ones go to the same container until a CloseContainer message clears it. Paths are built as
 * a date-based relative part under the configured ChunkStorePath. The DI scope opened in the
 * constructor is disposed when the actor stops.
 */
using Akka.Actor;
using Akka.DependencyInjection;
using Akka.Event;
using Garrato.BlobStore.Actors;
using Garrato.BlobStore.Configuration;
using Microsoft.Extensions.DependencyInjection;


namespace Garrato.BlobStore.Persistence.Sqlite.Actors;

/// <summary>
/// Gets chunks and distributes them to the chunk-container and hands out chunk file paths.
/// </summary>
public sealed class StoreChunkDispatcherActor : ReceiveActor

{
    private readonly IActorFactory _actorFactory;
    private readonly IServiceScope _scope;
    /// <summary>
    /// Null until the first StoreChunk and again after CloseContainer, so at most one container
    /// receives chunks at a time.
    /// </summary>
    private IActorRef? _chunkContainerActor;
    private readonly BlobStoreOptions _configuration;
    private readonly ILoggingAdapter _log = Context.GetLogger();

    public StoreChunkDispatcherActor(IServiceProvider serviceProvider, IActorFactory actorFactory)

    {
        _actorFactory = actorFactory;
        // Kept in a field so PostStop can dispose it.
        _scope = serviceProvider.CreateScope();
        _configuration = serviceProvider.GetRequiredService<BlobStoreOptions>();

        Receive<ChunkContainerActor.StoreChunk>(HandleStoreChunk);
        Receive<CloseContainer>(HandleContainerClosed);
        Receive<GenerateChunkFilepath>(HandleGenerateChunkFilepath);
        Receive<ConvertPartialToFullChunkFilePath>(HandleConvertPartialToFullChunkFilePath);
    }

    protected override void PostStop()
    {
        _scope.Dispose();
    }

    private void HandleStoreChunk(ChunkContainerActor.StoreChunk command)
    {
        // Lazily creates the container, so a new one is made only when a chunk arrives after the
        // previous container was closed.
        if (_chunkContainerActor == null)
        {
            (var containerId, var filePath, var partialDbPath) = CreateChunkFile();

            _chunkContainerActor =
                _actorFactory.CreateActor<ChunkContainerActor>(Context, 
                    $"chunk-container-{containerId},",
                    filePath, partialDbPath);
        }

        // Stamps this dispatcher into the command before forwarding, and Forward keeps the
        // original sender so the container can reply to the requester directly.
        command.Dispatcher = Self;
        _chunkContainerActor.Forward(command);
    }

    private (Guid containerId, string filePath, string partialDbPath) CreateChunkFile()
    {
        // Builds a relative path such as Year/MM/DD/<guid>.data from local time. It only computes
        // paths and does not touch the disk.
        var containerId = Guid.NewGuid();
        // create chunk-file for new chunk-container
        string newPartialDbPath = Path.Combine(DateTime.Now.Year.ToString("00"), DateTime.Now.Month.ToString("00"), DateTime.Now.Day.ToString("00"), $"{containerId}.data");
        string newDbPath = PartialToFullChunkFilePath(newPartialDbPath);
        return (containerId, newDbPath, newPartialDbPath);
    }

    private string PartialToFullChunkFilePath(string partialPath)
    {
        // A null ChunkStorePath becomes "", so the full path then equals the relative one.
        var newDbPath = Path.Combine(_configuration.ChunkStorePath ?? "", partialPath);
        return newDbPath;
    }

    private void HandleContainerClosed(CloseContainer command)
    {
        // Cleared before stopping the old container, so the next StoreChunk starts a new one.
        // PoisonPill lets the container finish messages already queued.
        _chunkContainerActor = null;
        command.Container.Tell(PoisonPill.Instance);
    }

    private void HandleGenerateChunkFilepath(GenerateChunkFilepath command)
    {
        (_, string filePath, string partialDbPath) = CreateChunkFile();
        Sender.Tell(new ChunkFilePaths(filePath, partialDbPath));
    }

    private void HandleConvertPartialToFullChunkFilePath(ConvertPartialToFullChunkFilePath command)
    {
        var fullFilePath = PartialToFullChunkFilePath(command.PartialChunkFilePath);
        Sender.Tell(new ChunkFilePaths(fullFilePath, command.PartialChunkFilePath));
    }

    /// <summary>
    /// Built through the DI resolver, so the IServiceProvider constructor argument is injected and
    /// only actorFactory is passed explicitly.
    /// </summary>
    public static Props Props(IDependencyResolver dependencyResolver, IActorFactory actorFactory) => dependencyResolver.Props<StoreChunkDispatcherActor>(actorFactory);

    public sealed record CloseContainer(IActorRef Container);

    public sealed record GenerateChunkFilepath();

    public sealed record ConvertPartialToFullChunkFilePath(string PartialChunkFilePath);

    public sealed record ChunkFilePaths(string FilePath, string PartialDbPath);
}
