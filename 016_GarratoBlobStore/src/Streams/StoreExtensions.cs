using Akka.Streams;
using Akka.Streams.Dsl;
using Garrato.BlobStore.Cryptography;
using Garrato.BlobStore.Persistence;
using Garrato.BlobStore.Streams.Stages;

namespace Garrato.BlobStore.Streams;

public static class StoreExtensions
{
    /// <summary>
    /// Builds and runs the write pipeline. It drops repeated chunks while counting statistics into
    /// a StoreReport, groups chunks into batches of 32, encrypts the batches across parallel
    /// workers and stores each batch. It then flattens the batches back to chunk information for
    /// StoreTopHash. The result holds the source's materialised value, the report and a task with
    /// the first Guid emitted, or the default Guid if none is emitted.
    /// </summary>
    public static (TMat, StoreReport, Task<Guid>) StoreChunks<TMat>(
        this Source<ByteChunk, TMat> source, int parallelization,
        ActorMaterializer materializer, IBlobStorePersistence blobStorePersistence)
    {
        var report = new StoreReport();

        // Duplicates are removed before grouping, so they are never encrypted or stored.
        var real = source
            .RemoveDuplicates(report)
            .Grouped(32)
            .Encrypt(parallelization)
            .StoreChunksToBlobStore(blobStorePersistence)
            .SelectMany(byteChunks => byteChunks.Select(byteChunk => byteChunk.ChunkInformation))
            .StoreTopHash(blobStorePersistence, report)
            .ToMaterialized(Sink.FirstOrDefault<Guid>(), Keep.Both)
            .Run(materializer);

        // The report is filled while elements pass through, so its totals are complete only once
        // the stream has finished.
        return (real.Item1, report, real.Item2);
    }

    private static Source<IEnumerable<ByteChunk>, TMat> Encrypt<TMat>(
        this Source<IEnumerable<ByteChunk>, TMat> flow,
        int parallelization)
    {
        // One provider instance is created here and shared by every worker copy.
        var parallel = Flow.Create<IEnumerable<ByteChunk>>()
            .Encrypt(new RijandelEncryptionProvider());

        var done = parallel.LoadBalance(parallelization);

        return flow.Via(done);
    }

    private static Flow<TIn, TOut, Akka.NotUsed> LoadBalance<TIn, TOut>(this Flow<TIn, TOut, Akka.NotUsed> worker,
        int workerCount)
    {
        // Balance hands each batch to a worker with demand, and waitForAllDownstreams holds it
        // until every worker has signalled demand. Async runs each worker in its own boundary.
        // Merge emits in completion order, so batch order is not kept.
        return Flow.FromGraph(GraphDsl.Create(b =>
        {
            var balance = b.Add(new Balance<TIn>(workerCount, waitForAllDownstreams: true));
            var merge = b.Add(new Merge<TOut>(workerCount));

            for (var i = 0; i < workerCount; i++)
                b.From(balance).Via(worker.Async()).To(merge);

            return new FlowShape<TIn, TOut>(balance.In, merge.Out);
        }));
    }

    private static Flow<IEnumerable<ByteChunk>, IEnumerable<ByteChunk>, TMat> Encrypt<TMat>(
        this Flow<IEnumerable<ByteChunk>, IEnumerable<ByteChunk>, TMat> flow,
        IEncryptionProvider encryptionProvider)
    {
        return flow.Select(byteChunks =>
        {
            var list = new List<ByteChunk>(byteChunks.Count());

            foreach (var byteChunk in byteChunks)
            {
                var encrypted = encryptionProvider.Encrypt(byteChunk.Data.Memory);

                // The new information keeps the hash and level, and it records the plaintext
                // length taken before encryption.
                list.Add(new ByteChunk(encrypted,
                    new ChunkInformation(byteChunk.ChunkInformation.Hash, byteChunk.ChunkInformation.Level,
                        byteChunk.Data.Length)));

                // The plaintext buffer is released once its encrypted copy exists.
                byteChunk.Dispose();
            }

            return list.AsEnumerable();
        });
    }

    private static Source<IEnumerable<ByteChunk>, TMat> StoreChunksToBlobStore<TMat>(
        this Source<IEnumerable<ByteChunk>, TMat> flow,
        IBlobStorePersistence blobStorePersistence)
    {
        // Parallelism 1 stores batches one at a time in arrival order.
        return flow.SelectAsync(1, async byteChunks =>
        {
            // Encrypt's output is a List, so the cast normally reuses it without copying.
            var list = byteChunks as ICollection<ByteChunk> ?? byteChunks.ToList();
            await blobStorePersistence.StoreChunks(list, true, CancellationToken.None);
            return list.AsEnumerable();
        });
    }

    private static Source<ByteChunk, TMat> RemoveDuplicates<TMat>(this Source<ByteChunk, TMat> source,
        StoreReport report)
    {
        // The set lives for the whole run, so a hash seen earlier drops every later chunk with the
        // same hash.
        var hashes = new HashSet<string>(1024);

        return source.Where(byteChunk =>
        {
            // Every chunk is counted by level, repeats included.
            report.IncrementChunkLevel(byteChunk.ChunkInformation.Level);

            // Size and duplicate totals cover only level 0. For three 100-byte level-0 chunks
            // where one repeats, TotalSize is 300, TotalChunks is 3, DuplicatedBytes is 100 and
            // DuplicatedChunks is 1.
            if (byteChunk.ChunkInformation.Level == 0)
            {
                report.TotalSize += byteChunk.Data.Length;
                report.TotalChunks++;
            }

            var wasAdded = hashes.Add(byteChunk.ChunkInformation.Hash);

            if (!wasAdded)
            {
                if (byteChunk.ChunkInformation.Level == 0)
                {
                    report.DuplicatedBytes += byteChunk.Data.Length;
                    report.DuplicatedChunks++;
                }

                // Where discards the chunk, so its buffer is released here.
                byteChunk.Dispose();
            }

            return wasAdded;
        });
    }
}
