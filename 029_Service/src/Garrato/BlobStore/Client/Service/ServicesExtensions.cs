/*
 * Registers typed gRPC clients for the upstream Push and Pull sync services, configured
 * identically. Each client takes its address from BlobStoreOptions resolved from the container, so
 * those options must be registered. It allows 16 MiB messages and runs over a SocketsHttpHandler
 * that opens extra HTTP/2 connections and sends keep-alive pings. Every call gets a bearer token
 * from ILanvoTecClientService, the typed HTTP client Application binds to LinkClientUrl.
 */
using LanvoTec.Handlers;
using Garrato.BlobStore.Configuration;
using static Garrato.BlobStore.Proto.Sync.PullService;
using static Garrato.BlobStore.Proto.Sync.PushService;
using Grpc.Core;
using Grpc.Net.Client;
using Grpc.Net.ClientFactory;

namespace Garrato.BlobStore.Client.Service;

public static class ServicesExtensions
{
    public static void AddPushServiceClient(this IServiceCollection services)
    {
        services
            .AddGrpcClient<PushServiceClient>(
                (sp, configure) =>
                {
                    // This lambda runs when the client factory builds a client, not at
                    // registration, so BlobStoreOptions only needs to be resolvable by then.
                    var options = sp.GetRequiredService<BlobStoreOptions>();

                    configure.Address = options.UpstreamBlobStore!;
                    configure.ChannelOptionsActions.Add(options =>
                    {
                        options.MaxReceiveMessageSize = 16 * 1024 * 1024;
                        options.MaxSendMessageSize = 16 * 1024 * 1024;
                    });
                }
            )
            .ConfigureChannel((_, channelOptions) =>
            {
                channelOptions.UnsafeUseInsecureChannelCallCredentials = true;
                // Extra HTTP/2 connections are opened when one connection's concurrent stream
                // limit is reached. A keep-alive ping follows one minute without activity, and the
                // connection is dropped if no reply comes within 20 seconds.
                channelOptions.HttpHandler = new SocketsHttpHandler()
                {
                    EnableMultipleHttp2Connections = true,
                    KeepAlivePingDelay = TimeSpan.FromMinutes(1),
                    KeepAlivePingTimeout = TimeSpan.FromSeconds(20),
                };
            })
            .AddCallCredentials(async (_, metadata, serviceProvider) =>
            {
                // Credentials are added per call, so GetToken(false) is awaited before every
                // request to the upstream store.
                var httpClient = serviceProvider.GetRequiredService<LanvoTec.Services.DigitalPlaformClient.ILanvoTecClientService>();
                var token = await httpClient.GetToken(false);
                metadata.Add("Authorization", $"Bearer {token}");
            });
    }
    
    /// <summary>
    /// Identical to the push client in address, size limits, handler and token header; only the
    /// generated client type differs.
    /// </summary>
    public static void AddPullServiceClient(this IServiceCollection services)
    {
        services
            .AddGrpcClient<PullServiceClient>(            
                (sp, configure) =>
                {
                    var options = sp.GetRequiredService<BlobStoreOptions>();

                    configure.Address = options.UpstreamBlobStore!;
                    configure.ChannelOptionsActions.Add(options =>
                    {
                        options.MaxReceiveMessageSize = 16 * 1024 * 1024;
                        options.MaxSendMessageSize = 16 * 1024 * 1024;
                    });
                }
                )
            .ConfigureChannel((_, channelOptions) =>
            {
                channelOptions.UnsafeUseInsecureChannelCallCredentials = true;
                channelOptions.HttpHandler = new SocketsHttpHandler
                {
                    EnableMultipleHttp2Connections = true,
                    KeepAlivePingDelay = TimeSpan.FromMinutes(1),
                    KeepAlivePingTimeout = TimeSpan.FromSeconds(20),
                };
            })
            .AddCallCredentials(async (_, metadata, serviceProvider) =>
            {
                var httpClient = serviceProvider.GetRequiredService<LanvoTec.Services.DigitalPlaformClient.ILanvoTecClientService>();
                var token = await httpClient.GetToken(false);
                metadata.Add("Authorization", $"Bearer {token}");
            });
    }
}
