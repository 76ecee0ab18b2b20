/*
 * Record describing a stored blob: store id, hash, level and length.
 */
using System;

namespace Garrato.BlobStore.Persistence;

public record BlobInformation(Guid BlobStoreId, string Hash, short Level, long Length)
{

}
