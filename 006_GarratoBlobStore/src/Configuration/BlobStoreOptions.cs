using System;

namespace Garrato.BlobStore.Configuration;

public class BlobStoreOptions
    {
    /// <summary>
    /// Must match the section name in configuration exactly, or binding leaves every property at
    /// its default.
    /// </summary>
    public const string BlobStore = "BlobStore"; // This is the name of the configuration section that this configuration will be bound to
    public string BlobStorePersistence { get; set; }
    public Uri UpstreamBlobStore { get; set; }
    public string ChunkStoreBasePath { get; set; }
    public string ChunkStorePath { get; set; }
    /// <summary>
    /// Nullable so an unset value can be told apart from zero and a default batch size can apply.
    /// </summary>
    public int? TransferChunkBatchSize { get; set; }
    public int? ChunkExistenceBatchSize { get; set; }
}
