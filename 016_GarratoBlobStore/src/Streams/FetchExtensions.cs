/*
 * Akka.NET stream stages that read stored chunks back. RealiseLeafHashes walks down a hash tree
 * one level per iteration, fetching each chunk, decrypting it and parsing it into child entries
 * until only level-zero entries remain. FetchChunks turns each batch of hashes into buffers that
 * follow the batch's order. It fetches the batch in one request, and it copies any buffer whose
 * hash repeats, so every yielded buffer can be disposed on its own. Decrypt and ConstructHashList
 * come from SourceExtensions.
 */
using System.Buffers;
using Akka;
using Akka.Streams.Dsl;
using Garrato.BlobStore.Cryptography;
using Garrato.BlobStore.Persistence;

namespace Garrato.BlobStore.Streams;

public static class FetchExtensions
{
    public static Source<ChunkInformation, NotUsed> RealiseLeafHashes(this Source<ChunkInformation, NotUsed> source,
        short level, IBlobStorePersistence blobStorePersistence, IEncryptionProvider encryptionProvider)
    {
        // The loop runs once per level. For level 2, the first pass turns the top entries into
        // level-1 entries and the second turns those into level-0 entries. A level of zero or less
        // returns the source unchanged.
        for (short i = level; i > 0; i--)
        {
            source = source.GetChunk(blobStorePersistence)
                .Decrypt(encryptionProvider)
                .ConstructHashList();
        }

        return source;
    }

    public static Source<IEnumerable<MemoryBuffer>, T> FetchChunks<T>(
        this Source<IEnumerable<string>, T> source, IBlobStorePersistence blobStorePersistence,
        IEncryptionProvider encryptionProvider)
    {
        // Parallelism 1 handles batches one at a time and in order. ToListAsync gathers every
        // buffer of a batch before it is emitted.
        return source.SelectAsync<IEnumerable<string>, IEnumerable<MemoryBuffer>, T>(1, async hashes =>
        {
            return await FetchAndSortChunks(blobStorePersistence, encryptionProvider, hashes).ToListAsync();
        });
    }

    private static Source<ByteChunk, TMat> GetChunk<TMat>(this Source<ChunkInformation, TMat> source,
        IBlobStorePersistence blobStorePersistence)
    {
        return source.SelectAsync(1, async x =>
        {
            // The storage key is the hash of the entry's hash. The level comes from the entry
            // itself.
            var hash = HashingTools.CreateHashOfHash(x.Hash);
            return await blobStorePersistence.FetchChunk(hash, x.Level);
        });
    }
    
    private static async IAsyncEnumerable<MemoryBuffer> FetchAndSortChunks(
        IBlobStorePersistence blobStorePersistence,
        IEncryptionProvider encryptionProvider,
        IEnumerable<string> hashes)
    {
        // The converted keys are listed once, so they can size the dictionary and set the output
        // order.
        var hashList = hashes.CreateHashOfHash().ToList();

        var chunks = blobStorePersistence.FetchChunks(hashList);

        // Results are keyed by hash, so the output follows hashList whatever order FetchChunks
        // returns them in. Lookups only succeed if ChunkInformation.Hash carries the same
        // hash-of-hash form.
        var chunkDic = new Dictionary<string, MemoryBuffer>(hashList.Count);

        await foreach (var x in chunks)
        {
            // When Decrypt succeeds, the fetched buffer is released and the decrypted one takes
            // its place. Otherwise the fetched buffer is kept as it is.
            if (encryptionProvider.Decrypt(x.Data.Memory, out var decrypted))
            {
                x.Data.Dispose();
                chunkDic[x.ChunkInformation.Hash] = decrypted;
            }
            else
            {
                chunkDic[x.ChunkInformation.Hash] = x.Data;
            }
        }

        var duplicates = hashList.FindDuplicates();

        foreach (var hash in hashList)
        {
            // A hash with no fetched chunk throws ChunkNotFoundException, which ends the
            // enumeration.
            if (!chunkDic.TryGetValue(hash, out var buffer))
            {
                throw new ChunkNotFoundException(hash);
            }

            // A repeated hash gets a fresh pooled copy each time, so consumers never dispose a
            // shared buffer. For [A, B, A], A is copied twice and B's own buffer is yielded.
            if (duplicates.Contains(hash))
            {
                var owner = MemoryPool<byte>.Shared.Rent(buffer.Length);
                buffer.Memory.CopyTo(owner.Memory);
                yield return new MemoryBuffer(owner, buffer.Length);
            }
            else
            {
                yield return buffer;
            }
        }

        // The dictionary buffers of repeated hashes were never yielded, so they are released here.
        foreach (var hash in duplicates)
        {
            if (chunkDic.TryGetValue(hash, out var buffer))
            {
                buffer.Dispose();
            }
        }
    }
}
