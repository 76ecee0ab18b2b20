/*
 * Builds a stream that copies a chunk tree to the destination one level at a time, starting from a
 * single chunk for the given top hash. Each loop pass appends one level's stages, and the chunk
 * descriptions produced by one pass feed the next, lower pass.
 */
using Akka.Streams.Dsl;
using Garrato.BlobStore.Client;
using Garrato.BlobStore.Cryptography;
using Garrato.BlobStore.Persistence;
using Microsoft.Extensions.Logging;

namespace Garrato.BlobStore.Streams;

public class SyncFactory(
    IBlobStorePersistence blobStorePersistence,
    ISyncCallDispatcher syncCallDispatcher,
    IEncryptionProvider encryptionProvider,
    SyncFactoryOptions blobStoreOptions,
    ILogger logger)
{
    public Source<ChunkInformation, Akka.NotUsed> Sync(string hash,
        short topLevel,
        bool forceSync,
        SyncReport report)
    {
        var source = Source.Single(new ChunkInformation(hash, topLevel, 0));
        // The loop runs topLevel + 1 times, so topLevel 2 appends passes for levels 2, 1 and 0.
        // Chunks read in the last pass are transferred but then dropped by IsAboveLevel0.
        for (var level = topLevel; level >= 0; level--)
        {
            source = source
                .Grouped(blobStoreOptions.ChunkExistenceBatchSize)
                .GetRemoteExistence(syncCallDispatcher, report, level, forceSync)
                .SelectMany(x => x)
                .Grouped(blobStoreOptions.TransferChunkBatchSize)
                .GetChunks(level, blobStorePersistence)
                .TransferChunkToDestination(syncCallDispatcher, report)
                .SelectMany(chunk => chunk)
                .IsAboveLevel0()
                .Decrypt(encryptionProvider)
                .ConstructHashList();
        }

        return source;
    }
}
