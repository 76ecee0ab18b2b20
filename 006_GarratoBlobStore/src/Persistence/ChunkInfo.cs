/*
 * Record pairing a chunk's hash with its length.
 */
namespace Garrato.BlobStore.Persistence;

public record ChunkInfo(string Hash, long Length);
