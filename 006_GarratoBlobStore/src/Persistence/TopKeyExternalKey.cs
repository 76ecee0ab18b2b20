/*
 * Record wrapping an external key as a raw byte array.
 */
namespace Garrato.BlobStore.Persistence;

public record TopKeyExternalKey(byte[] ExternalKey);
