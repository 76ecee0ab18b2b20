/*
 * Declares cancellable reference-count adjustments by a signed short amount, addressed either by
 * blob store id or by chunk information.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Garrato.BlobStore.Client.Service.Grpc;

public interface IRefCountService
{
    Task AdjustRefCount(Guid blobStoreId, short count, CancellationToken cancellationToken);
    Task AdjustRefCount(ChunkInformation chunkInformation, short count, CancellationToken cancellationToken);
}
