/*
 * Immutable message record carrying only a chunk hash string.
 */
namespace Garrato.BlobStore.Persistence.Sqlite.Actors;

public sealed record ChunkExists(string Hash);
