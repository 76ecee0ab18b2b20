namespace Garrato.BlobStore.Streams;

public class SyncFactoryOptions
{
    /// <summary>
    /// Chunks is grouped for transpherence. This is the size of those groups
    /// </summary>
    public int TransferChunkBatchSize { get; set; } = 128;

    /// <summary>
    /// The batchsize to use when checking for existing chunks. 
    /// </summary>
    public int ChunkExistenceBatchSize { get; set; } = 256;
}
