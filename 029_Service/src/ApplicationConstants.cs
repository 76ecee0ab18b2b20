/// <summary>
/// Holds shared constants: two batch sizes and the root path character.
/// </summary>
public static class ApplicationConstants
{
    public const int TransferChunkBatchSize = 256;
    public const int ChunkExistenceBatchSize = 512;
    public const char RootPath = '/';
}
