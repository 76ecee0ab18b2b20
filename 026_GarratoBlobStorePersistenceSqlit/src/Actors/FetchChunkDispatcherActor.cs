/*
 * Serves chunk reads for an actor system. Each FetchChunk message names a file under the
 * configured chunk store, a byte range to read through IFileService, and the actor to answer. That
 * actor gets either a FetchedChunk with the hash, bytes and chunk length, or a Status.Failure
 * holding the error text. A DI scope opened at construction is disposed when the actor stops.
 */
using Akka.Actor;
using Akka.DependencyInjection;
using Akka.Event;
using Garrato.BlobStore.Configuration;
using static Garrato.BlobStore.Persistence.Sqlite.Actors.Commands;
using Garrato.BlobStore.Persistence.Sqlite.Services;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.IO;

namespace Garrato.BlobStore.Persistence.Sqlite.Actors;

public sealed class FetchChunkDispatcherActor : ReceiveActor
{
    private readonly ILoggingAdapter _log = Context.GetLogger();
    private readonly IServiceScope _scope;
    private readonly IFileService _fileService;
    private readonly BlobStoreOptions _configuration;

    public FetchChunkDispatcherActor(IServiceProvider serviceProvider)
    {
        _scope = serviceProvider.CreateScope();
        _fileService = serviceProvider.GetRequiredService<IFileService>();
        _configuration = serviceProvider.GetRequiredService<BlobStoreOptions>();

        Receive<FetchChunk>(HandleFetchChunk);
    }
    /// <summary>
    /// Offset and Length select the bytes to read, while ChunkLength and Hash pass unchanged into
    /// the reply.
    /// </summary>
    public record FetchChunk(string ContainerPath, long Offset, int Length, int ChunkLength, string Hash, IActorRef Origin);
    private void HandleFetchChunk(FetchChunk command)
    {
        // A null ChunkStorePath leaves only the container path, and every '/' becomes '\', so root
        // "store" with "a/b.bin" gives "store\a\b.bin".
        string path = Path.Combine(_configuration.ChunkStorePath ?? "", command.ContainerPath).Replace('/', '\\');
        // Both the read buffer and a read error go to Origin, not Sender, so the reply reaches
        // whoever first asked.
        _fileService.GetChunk(path, command.Offset, command.Length).Switch(
            buffer => command.Origin.Tell(new FetchedChunk(command.Hash, buffer, command.ChunkLength)),
            error => command.Origin.Tell(new Status.Failure(new Exception(error.Value))));
    }

    protected override void PostStop()
    {
        _scope.Dispose();
    }

    /// <summary>
    /// Extra args are handed to the resolver, which builds the actor's Props.
    /// </summary>
    public static Props Props(IDependencyResolver dependencyResolver, params object[] args) =>
        dependencyResolver.Props<FetchChunkDispatcherActor>(args);
}
