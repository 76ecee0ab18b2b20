/*
 * Supplies the per-level stages of the sync stream. They narrow chunk batches to those the
 * destination reports, load chunk bytes from local persistence, send them through the dispatcher
 * while updating the sync report, and drop leaf-level chunks. The report is only changed in stages
 * that run with a parallelism of one.
 */
using System.Buffers;
using System.Runtime.ExceptionServices;
using Akka.Streams.Dsl;
using Garrato.BlobStore.Client;
using Garrato.BlobStore.Persistence;

namespace Garrato.BlobStore.Streams;

internal static class SyncFactoryExtensions
{
    public static Source<IEnumerable<ChunkInformation>, T> GetRemoteExistence<T>(
        this Source<IEnumerable<ChunkInformation>, T> source,
        ISyncCallDispatcher syncCallDispatcher,
        SyncReport report,
        short level,
        bool forceSync)
    {
        // A parallelism of one keeps updates to report.TotalChunks sequential. At level 0 every
        // input chunk is counted, duplicates included, before any filtering.
        return source.SelectAsync<IEnumerable<ChunkInformation>, IEnumerable<ChunkInformation>, T>(1, async chunks =>
        {
            var inputChunks = chunks as ICollection<ChunkInformation> ?? chunks.ToList();
            if (level == 0) report.TotalChunks += inputChunks.Count;
            // Above level 0, or when the sync is forced, the batch passes through unchanged and no
            // remote call is made.
            if (forceSync || level > 0) return inputChunks;

            // Duplicates by Hash collapse into one entry keyed by HashOfHash, so the result holds
            // at most one chunk per hash, in the order of the response. For example, input A, A, B
            // with a response of [B] yields only B.
            var lookup = inputChunks
                .DistinctBy(x => x.Hash)
                .ToDictionary(k => k.HashOfHash, v => v);

            var response =
                await syncCallDispatcher.ChunkExistsAsync(lookup.Keys, CancellationToken.None);

            var result = new List<ChunkInformation>(response.Length);
            foreach (var hash in response)
            {
                // Each hash in the response must be one of the keys sent, or the indexer throws.
                var chunk = lookup[hash];
                result.Add(chunk);
            }

            return result;
        });
    }

    public static Source<IEnumerable<ByteChunk>, T> GetChunks<T>(
        this Source<IEnumerable<ChunkInformation>, T> source, short level, IBlobStorePersistence blobStorePersistence)
    {
        // Up to half the processor count of batches load at once, with a minimum of one, so 8
        // cores give 4.
        return source.SelectAsync(Math.Max(1, Environment.ProcessorCount / 2), async x =>
        {
            var chunks = x as IReadOnlyCollection<ChunkInformation> ?? x.ToList();
            var results = new Dictionary<string, ByteChunk>(chunks.Count);
            // Maps each requested HashOfHash back to its Hash. Fetched chunks are matched by their
            // own Hash against these keys.
            var lookup = chunks.DistinctBy(x => x.Hash)
                .ToDictionary(k => k.HashOfHash, v => v.Hash);
            // A fetch failure is captured and rethrown with its original stack trace, which fails
            // the stream.
            ExceptionDispatchInfo? exceptionDispatchInfo = null;
            try
            {
                await foreach (var chunk in blobStorePersistence.FetchChunks(lookup.Keys))
                {
                    results[chunk.ChunkInformation.Hash] = chunk;
                }
            }
            catch (Exception e)
            {
                exceptionDispatchInfo = ExceptionDispatchInfo.Capture(e);
            }

            exceptionDispatchInfo?.Throw();

            var duplicates = chunks
                .Select(x => x.HashOfHash)
                .FindDuplicates();
            var returnResult = new List<ByteChunk>(chunks.Count);
            foreach (var chunk in chunks)
            {
                var hash = chunk.HashOfHash;
                // If the fetch did not return a requested chunk, the whole batch fails.
                if (!results.TryGetValue(hash, out var byteChunk))
                    throw new ChunkNotFoundException(hash, -1);

                var data = byteChunk.Data;
                if (duplicates.Contains(hash))
                {
                    // In the case of duplicates we need to copy data from the original buffer.
                    // A chain issue will arise.
                    // If the same block appears three times in a row, IE: AAA
                    //      Multiple returns:
                    //      A => RefCount(2), Uses 1 block
                    //      AA => RefCount(1), Uses 3 blocks
                    //      AAA => RefCount(0), Uses 6 blocks
                    // If we copy the underlying buffer after the first hash
                    //      A => RefCount(2), Uses 1 block
                    //      AA => RefCount(1), Uses 2 blocks
                    //      AAA => RefCount(0), Uses 3 blocks  
                    var memoryOwner = MemoryPool<byte>.Shared.Rent(data.Length);
                    data.Memory.CopyTo(memoryOwner.Memory);
                    data = new MemoryBuffer(memoryOwner, data.Length);
                }

                var hashOfHash = lookup[byteChunk.ChunkInformation.Hash];
                // The emitted description carries the original Hash and this pass's level instead
                // of what persistence returned.
                byteChunk = new ByteChunk(data,
                    new ChunkInformation(hashOfHash, level, byteChunk.ChunkInformation.Length));
                returnResult.Add(byteChunk);
            }

            // Each duplicated chunk was passed on only as copies, so the fetched buffer is
            // released here.
            foreach (var hash in duplicates)
                if (results.TryGetValue(hash, out var byteChunk))
                    byteChunk.Dispose();

            return returnResult.AsEnumerable();
        });
    }

    public static Source<IEnumerable<ByteChunk>, T> TransferChunkToDestination<T>(
        this Source<IEnumerable<ByteChunk>, T> source,
        ISyncCallDispatcher syncCallDispatcher,
        SyncReport report)
    {
        // Only the chunks the dispatcher returns are counted, and only those at level 0. Progress
        // is reported for each such chunk and once more per batch, and the returned collection,
        // not the input, continues downstream.
        return source.SelectAsync<IEnumerable<ByteChunk>, IEnumerable<ByteChunk>, T>(1, async chunks =>
        {
            var result = await syncCallDispatcher.TransferChunks(chunks, CancellationToken.None);
            var inputChunks = result as ICollection<ByteChunk> ?? result.ToList();

            foreach (var chunk in inputChunks)
            {
                if (chunk.ChunkInformation.Level == 0)
                {
                    report.ChunksTransferred += 1;
                    report.BytesTransferred += chunk.ChunkInformation.Length;
                    report.ReportProgress();
                }
            }

            report.ReportProgress();

            return inputChunks;
        });
    }

    /// <summary>
    ///     The implementation of Sync performs the depth first into the DAG, but there's
    ///     no reason to upload the ChunkInformation instances beneath level 0.
    /// </summary>
    public static Source<ByteChunk, T> IsAboveLevel0<T>(this Source<ByteChunk, T> source) =>
        source.Where(x => x.ChunkInformation.Level > 0);
}
