/*
 * Reply message telling a requester that a chunk hash is unknown.
 */
using Akka.Actor;

namespace Garrato.BlobStore.Persistence.Sqlite.Actors;

public record ChunkNotFound(string Hash);
