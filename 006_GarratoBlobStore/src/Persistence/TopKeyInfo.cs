/*
 * Record holding a single blob key string.
 */
namespace Garrato.BlobStore.Persistence;

public record TopKeyInfo(string BlobKey);
