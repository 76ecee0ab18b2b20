/*
 * Immutable value record carrying a chunk's hash, level and length.
 */
namespace Garrato.BlobStore.Cli.Commands.Utilities;

internal sealed record ChunkInformationLog(string Hash, short Level, long Length);
