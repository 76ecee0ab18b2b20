/*
 * Describes a chunk by hash, level and length, with a hash-of-hash derived from the hash on
 * demand.
 */
namespace Garrato.BlobStore;

public struct ChunkInformation
{
    public static ChunkInformation Empty { get; } = new ChunkInformation(string.Empty, 0, 0);
    private string _hashOfHash;

    public ChunkInformation(string hash, short level, int length = 0)
    {
        _hashOfHash = null;
        Hash = hash;
        Level = level;
        Length = length;
    }

    public string Hash { get; }

    /// <summary>
    /// Computed on first read and cached in this struct value; copies taken before that read still
    /// hold null and recompute.
    /// </summary>
    public string HashOfHash => _hashOfHash ?? (_hashOfHash = HashingTools.CreateHashOfHash(Hash));

    public short Level { get; }

    public int Length { get; }
}
