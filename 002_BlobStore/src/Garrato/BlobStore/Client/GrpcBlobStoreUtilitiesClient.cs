/*
 * Adapts a generated gRPC utilities client to IBlobStoreUtilitiesClient and turns protobuf replies
 * into domain records. The listing methods open a server-streaming call and yield each message as
 * it arrives, so results are lazy and the call stays open while the caller enumerates.
 * Verification is a single unary call that returns the server's flag.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Garrato.BlobStore.Persistence;
using Garrato.BlobStore.Utilities.Proto;
using Grpc.Core;

namespace Garrato.BlobStore.Client;

public class GrpcBlobStoreUtilitiesClient(BlobStoreUtilitiesService.BlobStoreUtilitiesServiceClient client)
    : IBlobStoreUtilitiesClient
{
    public async IAsyncEnumerable<BlobInfoEx> ListBlobs(int count)
    {
        var request = new ListBlobsRequest
        {
            Count = count
        };

        // Disposing the call releases it when enumeration finishes or the caller stops early.
        using var call = client.ListBlobs(request);

        await foreach (var response in call.ResponseStream.ReadAllAsync())
        {
            // DeleteTime is an optional message, so the null-conditional maps an absent value to a
            // null DateTimeOffset.
            yield return new BlobInfoEx(response.BlobId, response.BlobKey, response.BlobLevel,
                response.LastAccessTime.ToDateTimeOffset(), response.DeleteTime?.ToDateTimeOffset(),
                response.AssumedLength);
        }
    }

    public async IAsyncEnumerable<ChunkInformation> GetBlobInformation(Guid blobId)
    {
        var request = new ListChunksRequest
        {
            BlobId = blobId.ToString()
        };

        using var call = client.ListChunks(request);

        await foreach (var response in call.ResponseStream.ReadAllAsync())
        {
            // The wire level is narrowed to short with a cast.
            yield return new ChunkInformation(response.Hash, (short)response.Level, response.Length);
        }
    }

    public async IAsyncEnumerable<ChunkInformation> GetBlobInformation(string topKey, short level)
    {
        // Uses the same request type as the Guid overload, but names the root by key and level
        // instead of blob id.
        var request = new ListChunksRequest
        {
            TopKey = topKey,
            TopLevel = level
        };

        using var call = client.ListChunks(request);

        await foreach (var response in call.ResponseStream.ReadAllAsync())
        {
            yield return new ChunkInformation(response.Hash, (short)response.Level, response.Length);
        }
    }

    public async Task<bool> VerifyBlob(Guid blobId)
    {
        var request = new VerifyBlobRequest()
        {
            BlobId = blobId.ToString()
        };

        // A non-OK status surfaces as an RpcException rather than a false result.
        var response = await client.VerifyBlobAsync(request);

        return response.Verified;
    }
}
