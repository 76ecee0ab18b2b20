/*
 * Declares client calls that list blobs up to a count, stream one blob's chunk information, and
 * verify a blob.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Garrato.BlobStore.Persistence;

namespace Garrato.BlobStore.Client;

public interface IBlobStoreUtilitiesClient
{
    IAsyncEnumerable<BlobInfoEx> ListBlobs(int count);
    IAsyncEnumerable<ChunkInformation> GetBlobInformation(Guid blobId);
    Task<bool> VerifyBlob(Guid blobId);
}
