/*
 * Builds the gRPC-backed blob store clients that the CLI commands use, each from a server URI.
 * Each factory method opens its own GrpcChannel and wraps the generated stub in the matching
 * client type. Nothing is cached, so every call creates a new channel.
 */
using Garrato.BlobStore.Grpc;
using Garrato.BlobStore.Utilities.Proto;
using Grpc.Net.Client;

namespace Garrato.BlobStore.Cli;

public static class ClientFactory
{
    /// <summary>
    /// 16 * 1024 * 1024 = 16,777,216 bytes. The same limit is applied to both sent and received
    /// messages on every channel created here.
    /// </summary>
    private const int MaxMessageLength = 16 * 1024 * 1024;

    public static BlobStore.Client.GrpcBlobStoreClient CreateClient(Uri uri)
    {
        // A null URI fails here with ArgumentNullException before any channel is opened.
        ArgumentNullException.ThrowIfNull(uri);
        var client = GrpcChannel.ForAddress(uri, new GrpcChannelOptions()
        {
            MaxSendMessageSize = MaxMessageLength,
            MaxReceiveMessageSize = MaxMessageLength
        });
        return new BlobStore.Client.GrpcBlobStoreClient(new Grpc.BlobStore.BlobStoreClient(client));
    }

    public static BlobStore.Client.GrpcBlobStoreMaintenanceClient CreateMaintenanceClient(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);

        var client = GrpcChannel.ForAddress(uri, new GrpcChannelOptions()
        {
            MaxSendMessageSize = MaxMessageLength,
            MaxReceiveMessageSize = MaxMessageLength
        });
        return new BlobStore.Client.GrpcBlobStoreMaintenanceClient(new BlobStoreMaintenance.BlobStoreMaintenanceClient(client));

    }

    public static BlobStore.Client.GrpcBlobStoreUtilitiesClient CreateUtilitiesClient(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        var client = GrpcChannel.ForAddress(uri, new GrpcChannelOptions()
        {
            MaxSendMessageSize = MaxMessageLength,
            MaxReceiveMessageSize = MaxMessageLength
        });
        return new BlobStore.Client.GrpcBlobStoreUtilitiesClient(new BlobStoreUtilitiesService.BlobStoreUtilitiesServiceClient(client));
    }
}
