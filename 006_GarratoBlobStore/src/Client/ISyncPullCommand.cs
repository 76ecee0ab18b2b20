/*
 * Defines a two-case union, either a byte-progress tuple or a SyncReport, and a pull client that
 * streams such values for one blob store id.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Garrato.BlobStore.Client;

[OneOf.GenerateOneOf]
public partial class SyncReturnValues : OneOf.OneOfBase<(long TotalBytes, long BytesTransferred), SyncReport>;

public interface ISyncPullClient
{
    public IAsyncEnumerable<SyncReturnValues> Pull(Guid blobStoreId, bool force, Guid correlationId, CancellationToken cancellationToken);
}
