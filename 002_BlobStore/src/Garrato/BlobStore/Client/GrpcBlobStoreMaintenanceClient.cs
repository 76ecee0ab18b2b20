/*
 * Maintenance operations on the blob store, each passed to an injected generated gRPC client: a
 * method builds a request message, awaits the remote call and returns a count from the reply. The
 * one streaming call returns each top key's external key. Guids travel as 16-byte ByteStrings in
 * Guid.ToByteArray layout, and DateTimes are converted to UTC before becoming protobuf Timestamps.
 * The class keeps no state beyond the client.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using Garrato.BlobStore.Grpc;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;

namespace Garrato.BlobStore.Client;

public class GrpcBlobStoreMaintenanceClient (Garrato.BlobStore.Grpc.BlobStoreMaintenance.BlobStoreMaintenanceClient client)
{
    public async IAsyncEnumerable<Guid> GetAllTopKeyExternalKeysAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The using disposes the streaming call when enumeration ends, including when the caller
        // stops early, so the server stream is not left open.
        using var topKeys = client.GetAllTopKeyInformation(new Google.Protobuf.WellKnownTypes.Empty(), cancellationToken: cancellationToken);

        await foreach (var topKey in topKeys.ResponseStream.ReadAllAsync(cancellationToken))
        {
            // The bytes must be the 16-byte layout produced by Guid.ToByteArray, as written in
            // IncrementTopLevelChunksRefCountAsync; new Guid throws ArgumentException for any
            // other length.
            var guidBytes = topKey.ExternalKey.ToArray();
            var key = new Guid(guidBytes);
            yield return key;
        }
    }

    /// <summary>
    /// Returns the UpdateCount the server reports for this request.
    /// </summary>
    public async Task<int> SetNonMaintenanceChunksRefCountToAsync (int newRefCount, CancellationToken cancellationToken = default)
    {
        var result = await client.SetNonMaintenanceChunksRefCountToAsync(new SetNonMaintenanceChunksRefCountToRequest { NewRefcount = newRefCount}, cancellationToken: cancellationToken);
        return result.UpdateCount;
    }

    public async Task IncrementTopLevelChunksRefCountAsync (Guid topKeyExternalKey, int changeAmount = 1, CancellationToken cancellationToken = default)
    {
        // The key is copied into a ByteString in Guid.ToByteArray order, the same layout
        // GetAllTopKeyExternalKeysAsync decodes.
        await client.IncrementTopLevelChunksRefCountAsync(new IncrementTopLevelChunksRefCountRequest { ExternalKey = ByteString.CopyFrom(topKeyExternalKey.ToByteArray()) }, cancellationToken: cancellationToken);
    }

    public async Task<int> UpdateMaintenanceChunkRefCountBackToNormalAsync (int maintenanceChunkRefCount, CancellationToken cancellationToken = default)
    {
        var result = await client.UpdateMaintenanceChunkRefCountBackToNormalAsync(new UpdateMaintenanceChunkRefCountBackToNormalRequest { MaintenanceRefcount = maintenanceChunkRefCount }, cancellationToken: cancellationToken);
        return result.UpdateCount;
    }

    public async Task<int> RemoveZeroRefCountChunksAsync (CancellationToken cancellationToken = default)
    {
        var result = await client.RemoveZeroRefCountChunksAsync(new Empty(), cancellationToken: cancellationToken);
        return result.UpdateCount;
    }

    /// <summary>
    /// A null filter argument means that filter is not applied; a null newDeleteDate is sent as an
    /// explicit null.
    /// </summary>
    public async Task<int> SetTopKeyDeleteTimeAsync (
        Guid[]? blobStoreFileIdFilter,
        DateTime? greaterThanDeleteDateFilter,
        DateTime? newDeleteDate,
        CancellationToken cancellationToken = default)
    {
        // Each nullable value is sent as an IsNull flag plus a Value, so the server can tell null
        // from a default timestamp; for example, a null newDeleteDate gives IsNull true with Value
        // left unset.
        var request = new SetTopKeyDeleteTimeRequest
                      {
                          NewDeleteDate = new NullableTimestamp
                                          {
                                              IsNull = newDeleteDate is null,
                                              Value = newDeleteDate?.ToUniversalTime().ToTimestamp()
                                          },
                          Filter = new NullableSetTopKeyDeleteTimeFilter
                                   {
                                       BlobStoreFileIds = new NullableArrayOfBytes
                                                          {
                                                              IsNull = blobStoreFileIdFilter == null
                                                          },
                                       GreaterThanDeleteDate = new NullableTimestamp
                                                               {
                                                                   IsNull = greaterThanDeleteDateFilter is null,
                                                                   Value = greaterThanDeleteDateFilter?.ToUniversalTime()
                                                                          .ToTimestamp()
                                                               }
                                   }
                      };

        // Ids are added only when a filter array is given. An empty array still sends IsNull false
        // with no ids, which differs from a null filter.
        if (blobStoreFileIdFilter != null) request.Filter.BlobStoreFileIds.Value.Add(blobStoreFileIdFilter.Select(g => ByteString.CopyFrom(g.ToByteArray())));

        var result = await client.SetTopKeyDeleteTimeAsync(request, cancellationToken: cancellationToken);
        return result.UpdateCount;
    }

    public async Task<int> DeleteTopKeysAsync (DateTime lessEqualDeleteTimeFilter, CancellationToken cancellationToken = default)
    {
        // ToUniversalTime converts Local values, leaves Utc values unchanged and treats
        // Unspecified as local. This is needed because Timestamp conversion rejects DateTimes
        // whose Kind is not Utc.
        var result = await client.DeleteTopKeysAsync(new DeleteTopKeysRequest { LessEqualDeleteTimeFilter = lessEqualDeleteTimeFilter.ToUniversalTime().ToTimestamp() }, cancellationToken: cancellationToken);
        return result.UpdateCount;
    }

    public async Task<int> SetDeleteTimeOfZeroRefCountChunksAsync(DateTime newDeleteTime, CancellationToken cancellationToken = default)
    {
        var result = await client.SetDeleteTimeOfZeroRefCountChunksAsync(new SetDeleteTimeOfZeroRefCountChunksRequest { NewDeleteTime = newDeleteTime.ToUniversalTime().ToTimestamp() }, cancellationToken: cancellationToken);
        return result.UpdateCount;
    }

    /// <summary>
    /// The reply reports AmountOfFiles rather than the UpdateCount used by the other calls.
    /// </summary>
    public async Task<int> RemoveUnusedBlobFilesAsync(CancellationToken cancellationToken = default)
    {
        var result = await client.RemoveUnusedBlobFilesAsync(new Empty(), cancellationToken: cancellationToken);
        return result.AmountOfFiles;
    }
}
