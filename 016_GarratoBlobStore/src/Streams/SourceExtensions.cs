/*
 * Stream stages that expand a tree of hash-list chunks. RealiseAllHashes emits the given entries
 * together with their descendants at every lower level. It fetches each chunk by its hash-of-hash,
 * decrypts it, and parses it into child entries one level down. Decrypt and ConstructHashList are
 * reused by the fetch stages.
 */
using Akka;
using Akka.Streams.Dsl;
using Garrato.BlobStore.Cryptography;
using Garrato.BlobStore.DeDuplication;
using Garrato.BlobStore.Persistence;

namespace Garrato.BlobStore.Streams;

public static class SourceExtensions
{
    public static Source<ChunkInformation, NotUsed> RealiseAllHashes(this Source<ChunkInformation, NotUsed> source,
        short level, IBlobStorePersistence blobStorePersistence,
        IEncryptionProvider encryptionProvider)
    {
        var mergeSource = source;
        // Each pass builds the next level on the previous level's source and merges it in. With
        // level 2, the result merges the top entries, their level-1 children and their level-0
        // grandchildren. Merge does not fix the order between levels.
        for (short i = level; i > 0; i--)
        {
            // The fetch level is the loop counter, not the level stored in the entry.
            source = source.GetChunk(blobStorePersistence, i)
                .Decrypt(encryptionProvider)
                .ConstructHashList();

            mergeSource = mergeSource.Merge(source);
        }

        return mergeSource;
    }


    public static Source<ChunkInformation, T> ConstructHashList<T>(this Source<ByteChunk, T> source)
    {
        // Each materialisation gets one HashListProducer, which is shared by every chunk in that
        // stream.
        return source.StatefulSelectMany<ByteChunk, ChunkInformation, T>(() =>
        {
            var producer = new HashListProducer();

            return chunk =>
            {
                // Children are one level below their parent. ToList parses them before the chunk's
                // buffer is disposed.
                var hashes = producer.GetHashListForLevel(chunk.Data.Memory)
                    .Select(y => new ChunkInformation(y, (short)(chunk.ChunkInformation.Level - 1)))
                    .ToList();
                chunk.Dispose();
                return hashes;
            };
        });
    }

    public static Source<ByteChunk, T> Decrypt<T>(this Source<ByteChunk, T> source,
        IEncryptionProvider encryptionProvider)
    {
        return source.Select(x =>
        {
            // A chunk that Decrypt rejects passes through undisposed. An accepted one is disposed
            // and replaced by a chunk that carries the decrypted buffer.
            if (!encryptionProvider.Decrypt(x.Data.Memory, out var decrypted))
                return x;

            x.Dispose();
            return new ByteChunk(decrypted, x.ChunkInformation);
        });
    }

    private static Source<ByteChunk, T> GetChunk<T>(this Source<ChunkInformation, T> source,
        IBlobStorePersistence blobStorePersistence, short level)
    {
        return source.SelectAsync(1, async x =>
        {
            var hash = x.HashOfHash;
            return await blobStorePersistence.FetchChunk(hash, level);
        });
    }
}
