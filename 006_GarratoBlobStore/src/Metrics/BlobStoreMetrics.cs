/*
 * Exposes process-wide instruments from a single System.Diagnostics.Metrics meter: chunk store and
 * fetch throughput and latency, counts of store, fetch, push and pull operations, and a chunk
 * reuse percentage. Every instrument is a static property created once during type initialization,
 * so callers record through these shared instances directly. Listeners and exporters pick the
 * instruments up by subscribing to the meter name.
 */
using System.Diagnostics.Metrics;

namespace Garrato.BlobStore.Metrics
{
    public static class BlobStoreMetrics
    {
        /// <summary>
        /// One meter owns all instruments below, so its name is what a MeterListener or exporter
        /// must match to collect any of them.
        /// </summary>
        private static readonly Meter _meter = new Meter("dp-blobstore-service");

        /// <summary>
        /// Throughput is a double counter in chunks; exporters derive rates from the running total.
        /// </summary>
        public static Counter<double> StoreThroughput { get; } = _meter.CreateCounter<double>(
            "blobstore.chunks_throughput.store", "chunks", "Throughput of chunks stored to MongoDB");

        public static Histogram<double> StoreLatency { get; } = _meter.CreateHistogram<double>(
            "blobstore.chunks_latency.store", "milliseconds", "Latency of chunks stored to MongoDB");

        public static Counter<double> FetchThroughput { get; } = _meter.CreateCounter<double>(
            "blobstore.chunks_throughput.fetch", "chunks", "Throughput of chunks fetched from MongoDB");

        public static Histogram<double> FetchLatency { get; } = _meter.CreateHistogram<double>(
            "blobstore.chunks_latency.fetch", "milliseconds", "Latency of chunks fetched from MongoDB");

        /// <summary>
        /// Counter values only accumulate, so these four report operations counted so far.
        /// </summary>
        public static Counter<long> CurrentFetchOperations { get; } = _meter.CreateCounter<long>(
            "blobstore.fetch_operations_count", "operations", "Number of fetch operations");

        public static Counter<long> CurrentStoreOperations { get; } = _meter.CreateCounter<long>(
            "blobstore.store_operations_count", "operations", "Number of store operations");

        public static Counter<long> CurrentPushOperations { get; } = _meter.CreateCounter<long>(
            "blobstore.push_operations_count", "operations", "Number of push operations");

        public static Counter<long> CurrentPullOperations { get; } = _meter.CreateCounter<long>(
            "blobstore.pull_operations_count", "operations", "Number of pull operations");

        /// <summary>
        /// Recorded in percent, so 30 reused out of 40 chunks would be recorded as 75.
        /// </summary>
        public static Histogram<double> ChunkReuseRate { get; } = _meter.CreateHistogram<double>(
            "blobstore.chunk_reuse_rate", "percent", "Percentage of chunks reused from the blob store");
    }
}
