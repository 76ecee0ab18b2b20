/*
 * Wires the transmission client into dependency injection: options bound from configuration, a
 * SQLite-backed EF Core context with repositories, the background workers, a typed HTTP client and
 * a set of gRPC clients and client factories. gRPC addresses come from
 * ServiceDependencyExtensions.ToUriAddress and are resolved synchronously when a client or factory
 * is first built. The HTTP and gRPC registrations go through private helpers that add compression,
 * retry, authentication and channel settings on top of the standard builders.
 */
namespace IxdeTec.Transmission.Client.Extensions;

using global::Client.Common.EntityFramework;
using IxdeTec.Transmission.Client.Configurations;
using IxdeTec.Transmission.Client.Db;
using IxdeTec.Transmission.Client.Services.Background.Workers;
using IxdeTec.Transmission.Client.Services.Link.LinkConfigurationRetriever;
using LanvoTec.DatabaseMigration;
using LanvoTec.Handlers;
using LanvoTec.Services.DigitalPlaformClient;
using global::Grpc.Net.Client;
using global::Grpc.Net.ClientFactory;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Each options type is bound to the configuration section named after the type, so renaming a
    /// class changes which section it reads; a missing section leaves the type's defaults.
    /// </summary>
    public static IServiceCollection AddCustomOptions(this IServiceCollection services, IConfiguration configuration)
    {
        services.Configure<ServiceOptions>(configuration.GetSection(nameof(ServiceOptions)));
        services.Configure<BackgroundWorkersOptions>(configuration.GetSection(nameof(BackgroundWorkersOptions)));
        services.Configure<DownloadFilesOptions>(configuration.GetSection(nameof(DownloadFilesOptions)));
        services.Configure<QueueOptions>(configuration.GetSection(nameof(QueueOptions)));
        services.Configure<ClientCompressionOptions>(configuration.GetSection(nameof(ClientCompressionOptions)));
        services.Configure<TransmissionOptions>(configuration.GetSection(nameof(TransmissionOptions)));

        return services;
    }

    public static IServiceCollection AddCustomDbContext(this IServiceCollection services)
    {
        // The read and write interfaces are registered separately, so within one scope each
        // interface resolves to its own Repository instance.
        services.AddScoped<IRepositoryRead<Db.Auth.AuthRecord>, Repository<Db.Auth.AuthRecord>>();
        services.AddScoped<IRepositoryWrite<Db.Auth.AuthRecord>, Repository<Db.Auth.AuthRecord>>();

        services.AddScoped<IRepositoryRead<Db.Upload.FileToUploadRecord>, Repository<Db.Upload.FileToUploadRecord>>();
        services.AddScoped<IRepositoryWrite<Db.Upload.FileToUploadRecord>, Repository<Db.Upload.FileToUploadRecord>>();
        
        services.AddScoped<IRepositoryRead<Db.ShipInfo.ShipInfoRecord>, Repository<Db.ShipInfo.ShipInfoRecord>>();
        services.AddScoped<IRepositoryWrite<Db.ShipInfo.ShipInfoRecord>, Repository<Db.ShipInfo.ShipInfoRecord>>();
        
        services.AddDatabaseMigrationAfterStartup<TransmissionClientContext>();

        // Because the context and its options are both scoped, this lambda runs once per scope,
        // and each scope gets a new audit interceptor plus the migration interceptor resolved from
        // that scope.
        services.AddDbContext<TransmissionClientContext>((sp, options) =>
        {
            // Sensitive values and detailed errors are logged only while a debugger is attached,
            // which keeps parameter values out of normal logs.
            if (System.Diagnostics.Debugger.IsAttached)
            {
                options.EnableSensitiveDataLogging();
                options.EnableDetailedErrors();
            }

            // The data source is a relative path, so the SQLite file is opened in the process
            // working directory, or created there if it does not exist.
            options.UseSqlite("Data Source=TransmissionClient.sqlite3");
            options.AddInterceptors(
                new global::Client.Common.EntityFramework.Interceptors.AuditableEntitySaveChangesInterceptor(),
                sp.GetRequiredService<WaitForDatabaseMigrationInterceptor<TransmissionClientContext>>()
            );
        }, ServiceLifetime.Scoped, ServiceLifetime.Scoped);

        return services;
    }

    public static IServiceCollection AddHostedServices(this IServiceCollection services)
    {
        // The host starts hosted services in registration order, so reordering these lines changes
        // which worker starts first.
        services.AddHostedService<ShipApiLiveConnectionWorker>();
        services.AddHostedService<UploadAvailableMailsWorker>();
        services.AddHostedService<UploadAvailableReplicationsWorker>();
        services.AddHostedService<DownloadAvailableFilesWorker>();
        services.AddHostedService<QueuedTaskWorker>();
        services.AddHostedService<TransmissionStatusWorker>();
        services.AddHostedService<TransferProgressWorker>();

        return services;
    }

    public static IServiceCollection AddNamedHttpClients(this IServiceCollection services)
    {
        // The base address is read each time the typed client is created, so a missing
        // LinkClientAddress throws at that point, not at startup.
        services.RegisterHttpClient<ILanvoTecClientService, LanvoTecClientService>(
            a => a.GetRequiredService<IConfiguration>().GetLinkClientAddress()
        );

        return services;
    }
    
    public static IServiceCollection AddGrpcClients(this IServiceCollection services)
    {
        // All five clients target IxdeTecShipApi without authentication; only LiveConnection
        // supplies a handler resolver, so only it gets the keep-alive handler, the compression
        // providers and the insecure-credentials setting.
        services.RegisterGrpcClient<IxdeTec.Client.Ship.Ship.ShipClient>(new RegisterGrpcClientOptions { Dependency = ServiceDependency.IxdeTecShipApi, RequiresAuth = false })
            .RegisterGrpcClient<IxdeTec.Client.Carrier.Carrier.CarrierClient>(new RegisterGrpcClientOptions { Dependency = ServiceDependency.IxdeTecShipApi, RequiresAuth = false })
            .RegisterGrpcClient<IxdeTec.Client.Config.Config.ConfigClient>(new RegisterGrpcClientOptions { Dependency = ServiceDependency.IxdeTecShipApi, RequiresAuth = false })
            .RegisterGrpcClient<IxdeTec.Client.LiveConnection.LiveConnection.LiveConnectionClient>(new RegisterGrpcClientOptions { Dependency = ServiceDependency.IxdeTecShipApi, RequiresAuth = false, HttpMessageHandlerResolverFunc = (_, _) => InitializeLiveConnectionHandler()})
            .RegisterGrpcClient<IxdeTec.Client.Mail.Mail.MailClient>(new RegisterGrpcClientOptions { Dependency = ServiceDependency.IxdeTecShipApi, RequiresAuth = false });

        // These singleton factories block on the address lookup the first time they are requested;
        // for AppsServerApi, the address the retriever returns at that moment is kept for the life
        // of the process.
        services.AddSingleton<Grpc.IGrpcClientFactory<IxdeTec.Client.Config.Config.ConfigClient>>(l =>
        {
            var address = ServiceDependencyExtensions.ToUriAddress(ServiceDependency.IxdeTecShipApi, l).GetAwaiter().GetResult();
            
            return new Grpc.GrpcClientFactory<IxdeTec.Client.Config.Config.ConfigClient>(address, l);
        });

        services.AddSingleton<Grpc.IGrpcClientFactory<global::Transmission.Upload.Upload.UploadClient>>(s =>
        {
            var address = ServiceDependencyExtensions.ToUriAddress(ServiceDependency.AppsServerApi, s).GetAwaiter().GetResult();

            return new Grpc.GrpcClientFactory<global::Transmission.Upload.Upload.UploadClient>(address, s);
        });
        
        services.AddSingleton<Grpc.IGrpcClientFactory<global::Transmission.Download.Download.DownloadClient>>(x =>
        {
            var address = ServiceDependencyExtensions.ToUriAddress(ServiceDependency.AppsServerApi, x).GetAwaiter().GetResult();

            return new Grpc.GrpcClientFactory<global::Transmission.Download.Download.DownloadClient>(address, x);
        });

        services.AddSingleton<Grpc.IGrpcClientFactory<global::Transmission.Enhance.Enhance.EnhanceClient>>(y =>
        {
            var address = ServiceDependencyExtensions.ToUriAddress(ServiceDependency.AppsServerApi, y).GetAwaiter().GetResult();

            return new Grpc.GrpcClientFactory<global::Transmission.Enhance.Enhance.EnhanceClient>(address, y);
        });
        
        return services;
    }

    /// <summary>
    /// The address function runs each time a client is created and must return a non-null URI
    /// string. The retry handler wraps the compression primary handler, so every retry goes through
    /// the primary handler again.
    /// </summary>
    private static IServiceCollection RegisterHttpClient<TClient, TImplementation>(this IServiceCollection services, Func<IServiceProvider, string?> addressResolverFunc)
        where TClient : class
        where TImplementation : class, TClient
    {
        services.AddHttpClient<TClient, TImplementation>((serviceProvider, httpClient) =>
                {
                    httpClient.BaseAddress = new Uri(addressResolverFunc(serviceProvider)!);
                })
                .ConfigurePrimaryHttpMessageHandler(HttpClientHandlers.CompressionHandler)
                .AddHttpMessageHandler(serviceProvider =>
                    new TransientHttpErrorRetryHandler(serviceProvider.GetRequiredService<ILogger<TransientHttpErrorRetryHandler>>())
                );

        return services;
    }

    /// <summary>
    /// Returns a new handler on every call, so each configured channel has its own connection pool.
    /// Pings start after 60 seconds without activity, an unanswered ping drops the connection after
    /// 30 seconds, and idle pooled connections are kept for 10 minutes.
    /// </summary>
    private static HttpMessageHandler InitializeLiveConnectionHandler()
    {
        return new SocketsHttpHandler
        {
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(10),

            KeepAlivePingDelay = TimeSpan.FromSeconds(60),
            KeepAlivePingTimeout = TimeSpan.FromSeconds(30),

            // This is for handling more concurrent streams per connection
            EnableMultipleHttp2Connections = true
        };
    }

    /// <summary>
    /// Registers a gRPC client named after the client type's full name. Its address is the fixed
    /// url when one is given, otherwise the dependency's address resolved synchronously when the
    /// options are built; authentication and channel settings are added only on request.
    /// </summary>
    private static IServiceCollection RegisterGrpcClient<TClient>(this IServiceCollection serviceCollection, RegisterGrpcClientOptions registerOpts, string? url = null)
        where TClient : class
    {
        var builder = url == null
            ? serviceCollection.AddGrpcClient<TClient>($"{typeof(TClient).FullName}", (serviceProvider, grpcOpts) =>
            {
                grpcOpts.Address = new Uri(registerOpts.Dependency.ToUriAddress(serviceProvider).GetAwaiter().GetResult()!);
            })
            : serviceCollection.AddGrpcClient<TClient>($"{typeof(TClient).FullName}", (_, grpcOpts) => { grpcOpts.Address = new Uri(url); });
        
        if(registerOpts.RequiresAuth)
            builder.AddAuthentication();

        if (registerOpts.HttpMessageHandlerResolverFunc != null)
        {
            // The URI is resolved again here, by the same url-or-dependency rule, so that its
            // scheme can be checked.
            builder.ConfigureChannel((serviceProvider, grpcChannelOptions) =>
            {
                var uri = url != null
                    ? new Uri(url)
                    : new Uri(registerOpts.Dependency.ToUriAddress(serviceProvider).GetAwaiter().GetResult()!);
                
                grpcChannelOptions.UnsafeUseInsecureChannelCallCredentials = uri.Scheme == "http";
                grpcChannelOptions.HttpHandler = registerOpts.HttpMessageHandlerResolverFunc(serviceProvider, registerOpts.AddKeepAlive);
                
                // This list replaces the channel's default providers, so a requested compression
                // algorithm must be either Brotli or gzip, which runs at the fastest level.
                grpcChannelOptions.CompressionProviders = new List<global::Grpc.Net.Compression.ICompressionProvider>()
                {
                    new global::Transmission.Shared.Compression.BrotliCompressionProvider(),
                    new global::Grpc.Net.Compression.GzipCompressionProvider(System.IO.Compression.CompressionLevel.Fastest),
                };
            });
        }
        
        return serviceCollection;
    }
}
