/*
 * Changes reference counts for every hash reachable from a blob. The id-based overload looks up
 * the blob's stored information and throws TopKeyNotFoundException when none exists. It then
 * passes the hash, level and length (cast to int) to the second overload. That overload seeds an
 * Akka stream with one chunk and expands it through RealiseAllHashes using the persistence layer
 * and a Rijndael provider. It feeds each result's HashOfHash to AdjustRefCountAsync with the given
 * count.
 */
using Akka.Actor;
using Akka.Streams;
using Akka.Streams.Dsl;
using Garrato.BlobStore;
using Garrato.BlobStore.Client.Service.Grpc;
using Garrato.BlobStore.Cryptography;
using Garrato.BlobStore.Persistence;
using Garrato.BlobStore.Streams;
using OneOf;
using OneOf.Types;

namespace Garrato.BlobStore.Client.Service.Services;

public sealed class AdjustRefCountService : IRefCountService
{
    private readonly IBlobStorePersistence persistence;
    private readonly ActorSystem actorSystem;

    public AdjustRefCountService(IBlobStorePersistence blobStorePersistence, ActorSystem actorSystem)
    {
        persistence = blobStorePersistence;
        this.actorSystem = actorSystem;
    }
    
    public async Task AdjustRefCount(Guid blobStoreId, short count, CancellationToken cancellationToken)
    {
        OneOf<Persistence.BlobInformation, NotFound> info = await persistence.GetBlobInformationAsync(blobStoreId, cancellationToken);
        
        var blobInformation = info.Match(
            information => information,
            _ => throw new TopKeyNotFoundException());

        await AdjustRefCount(new ChunkInformation(blobInformation.Hash, blobInformation.Level, (int)blobInformation.Length), count, cancellationToken);
    }

    public async Task AdjustRefCount(ChunkInformation blobInformation, short count, CancellationToken cancellationToken)
    {
        // The seed keeps only the hash and level; its length is set to -1 regardless of the
        // caller's value.
        Source<ChunkInformation, Akka.NotUsed> source = Source.Single(new ChunkInformation(blobInformation.Hash, blobInformation.Level, -1));
        
        var list = source
            .RealiseAllHashes(blobInformation.Level, persistence, new RijandelEncryptionProvider())
            .RunAsAsyncEnumerable(actorSystem.Materializer());
        
        // The hashes arrive as an async sequence, so they are passed to AdjustRefCountAsync as
        // they are produced rather than collected into a list first.
        await persistence.AdjustRefCountAsync(list.Select(x => x.HashOfHash), count, true, cancellationToken);
    }
}
