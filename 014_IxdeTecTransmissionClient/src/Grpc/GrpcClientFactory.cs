/*
 * Builds gRPC clients of type T that all share one GrpcChannel to a fixed URL, created on first
 * use. GetClient takes a semaphore, creates the channel if none exists, then constructs a new T
 * around it by reflection, so T needs a public constructor that takes a channel. The channel adds
 * per-call metadata from AddLinkCallCredentials, offers Brotli or gzip compression, and runs over
 * a keep-alive socket handler wrapped in ExpiredAuthTokenHandler. Dispose drops the channel, so
 * the next GetClient builds a fresh one.
 */
using System.Threading.Channels;
using IxdeTec.Transmission.Client.Extensions;
using Client.Common.Grpc.DelegatingHandlers;
using Grpc.Core;
using Grpc.Net.Client;
using Grpc.Net.Compression;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Transmission.Shared.Compression;

namespace IxdeTec.Transmission.Client.Grpc;

public class GrpcClientFactory<T> : IGrpcClientFactory<T> where T : ClientBase
{
    private readonly string _url;
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<IGrpcClientFactory<T>> _logger;
    private GrpcChannel? _channel;
    /// <summary>
    /// Guards the null check and creation of _channel, so concurrent first calls create only one
    /// channel.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

    public GrpcClientFactory(string url, IServiceProvider serviceProvider)
    {
        _url = url;
        _serviceProvider = serviceProvider;
        _logger = serviceProvider.GetRequiredService<ILogger<IGrpcClientFactory<T>>>();
    }

    private static HttpMessageHandler CreateBasicTransmissionServerHttpMessageHandler(IServiceProvider sp, bool addKeepAlive = false)
    {
        // The keep-alive variant pings an idle HTTP/2 connection after 5 minutes, waits 60 seconds
        // for the reply, and may open more HTTP/2 connections when one reaches its stream limit.
        HttpMessageHandler handler = addKeepAlive
            ? new SocketsHttpHandler
            {
                PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2),
                KeepAlivePingDelay = TimeSpan.FromMinutes(5),
                KeepAlivePingTimeout = TimeSpan.FromSeconds(60),
                EnableMultipleHttp2Connections = true
            }
            : new HttpClientHandler();

        return new ExpiredAuthTokenHandler(handler, sp);
    }

    private GrpcChannel CreateChannelAsync()
    {
        _logger.LogInformation("[{ClassName}] Creating new channel for {ClientName}", nameof(GrpcClientFactory<T>), typeof(T).Name);

        // The interceptor runs for every call and adds the metadata that AddLinkCallCredentials
        // builds from the service provider.
        var callCredentials = CallCredentials.FromInterceptor(async (_, metadata) =>
        {
            await metadata.AddLinkCallCredentials(_serviceProvider);
        });

        var uri = new Uri(_url);

        // For an http URL the channel is insecure, and UnsafeUseInsecureChannelCallCredentials
        // lets the call credentials still be sent, because Grpc.Net.Client does not send them over
        // plain text otherwise. DisposeHttpClient makes disposing the channel also dispose the
        // handler.
        var grpcChannelOptions = new GrpcChannelOptions
        {
            HttpHandler = CreateBasicTransmissionServerHttpMessageHandler(_serviceProvider, true),
            DisposeHttpClient = true,
            CompressionProviders = new List<ICompressionProvider>
            {
                new BrotliCompressionProvider(),
                new global::Grpc.Net.Compression.GzipCompressionProvider(System.IO.Compression.CompressionLevel.Fastest)
            },
            UnsafeUseInsecureChannelCallCredentials = uri.Scheme == "http",
            Credentials =
                uri.Scheme == "http"
                    ? ChannelCredentials.Create(ChannelCredentials.Insecure, callCredentials)
                    : ChannelCredentials.Create(new SslCredentials(), callCredentials)
        };

        _channel = GrpcChannel.ForAddress(_url, grpcChannelOptions);

        return _channel;
    }

    public async Task<T> GetClient()
    {
        _logger.LogDebug("[{ClassName}] Getting channel for {ClientName}", nameof(GrpcClientFactory<T>), typeof(T).Name);

        await _semaphore.WaitAsync();

        try
        {
            if (_channel is null)
            {
                CreateChannelAsync();
            }

            // The return value of CreateChannelAsync is not used, because that method also stores
            // the channel in _channel, which is read here.
            return (T)Activator.CreateInstance(typeof(T), _channel)!;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public void Dispose()
    {
        // Setting the field to null lets a later GetClient create a new channel.
        _channel?.Dispose();
        _channel = null;
    }
}
