/*
 * Builds and runs an ASP.NET Core host that serves three gRPC blob-store endpoints. It wires
 * logging, an Akka actor system, upstream gRPC clients, HTTP clients, SQLite persistence and
 * startup hosted services into the container. Run first decides whether the process is a Windows
 * service, and GetContentRoot and CreateHostBuilder both branch on that flag. It then builds the
 * host, maps the endpoints and blocks until shutdown.
 */
using Akka.DependencyInjection;
using Akka.Hosting;
using Akka.Logger.Serilog;
using LanvoTec.ClientNotification;
using LanvoTec.Handlers;
using LanvoTec.Serilog;
using LanvoTec.Services.DigitalPlaformClient;
using Garrato.BlobStore;
using Garrato.BlobStore.Actors;
using Garrato.BlobStore.Client;
using Garrato.BlobStore.Client.Service;
using Garrato.BlobStore.Client.Service.Configuration;
using Garrato.BlobStore.Client.Service.Grpc;
using Garrato.BlobStore.Client.Service.Services;
using Garrato.BlobStore.Configuration;
using Garrato.BlobStore.Grpc.Common;
using Garrato.BlobStore.Persistence;
using Garrato.BlobStore.Persistence.Sqlite;
using Garrato.BlobStore.Persistence.Sqlite.Actors;
using Garrato.BlobStore.Persistence.Sqlite.Providers;
using Garrato.BlobStore.Persistence.Sqlite.Services;
using Serilog.Core;
using Serilog.Events;

public static class Application
{
    private const string ApplicationName = "LanvoTec.BlobService.Client";
    
    private static bool IsService { get; set; }
    
    public static async Task<int> Run(ApplicationOptions options)
    {
        // Service mode means no debugger is attached and no --console flag was given. The flag
        // must be set here, before GetContentRoot and CreateHostBuilder read it.
        IsService = !System.Diagnostics.Debugger.IsAttached && !options.IsConsoleApplication;
        
        // As a service this moves the working directory to the executable's folder, so relative
        // paths resolve there. In console mode it sets the directory to itself.
        Directory.SetCurrentDirectory(GetContentRoot());
        var app = CreateHostBuilder(options);
        
        // from https://github.com/dotnet/AspNetCore.Docs/blob/main/aspnetcore/grpc/aspnetcore-csharp.md#use-the-plugin-with-an-aspnet-core-app
        var webApp = app.Build();

        // Swagger and its UI are exposed only when the host environment is Development.
        if (webApp.Environment.IsDevelopment())
        {
            webApp.UseSwagger();
            webApp.UseSwaggerUI();
        }

        webApp.MapGrpcService<BlobStoreGrpcServer>();
        webApp.MapGrpcService<BlobStoreMaintenanceGrpcServer>();
        webApp.MapGrpcService<BlobStoreUtilitiesService>();

        // RunAsync returns only when the host shuts down, so the 0 below is the exit code after a
        // normal stop.
        await webApp.RunAsync();
        
        return 0;
    }
    
    private static WebApplicationBuilder CreateHostBuilder(ApplicationOptions options)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls();

        // Logging
        builder.Host.UseLanvoTecLogging(new LoggingLevelSwitch(LogEventLevel.Information), cfg =>
        {
            // Everything logs at Information through the switch, except the "GRPC" namespace,
            // which is raised to Warning and above.
            cfg.NamespaceFilters.Add("GRPC", LogEventLevel.Warning);
            cfg.FileLoggingEnabled = true;
            // Text and JSON log files go under the content root's logs folder, and text files are
            // kept for 31 days.
            cfg.FileLoggingFormat = Path.Combine(GetContentRoot(), @"logs", @"LanvoTec-BlobStore-Client-.log");
            cfg.FileLoggingRetainDays = 31;
            cfg.FileTemplate = "{Timestamp:u} [{Level:u3}] {Message:lj} {Properties:j}{NewLine}{Exception}";
            cfg.JsonFileLoggingEnabled = true;
            cfg.JsonFileLoggingFormat = Path.Combine(GetContentRoot(), @"logs/json", @"BlobStore-.log");
            // Console output is added only under a debugger. It is independent of the --console
            // flag.
            if (System.Diagnostics.Debugger.IsAttached)
            {
                cfg.ConsoleLogEnabled = true;
                cfg.ConsoleTemplate = "{Timestamp:u} [{Level:u3}] {Message:lj} {NewLine}{Exception}";
            }
        });

        builder.Services.AddEndpointsApiExplorer();
        
        // Add services to the container.
        builder.Services.AddGrpc(configure =>
        {
            // 16 * 1024 * 1024 = 16,777,216 bytes (16 MiB) each way, the same limit the upstream
            // Push and Pull clients set on their channels.
            configure.MaxReceiveMessageSize = 16 * 1024 * 1024;
            configure.MaxSendMessageSize = 16 * 1024 * 1024;
            configure.Interceptors.Add<LogScopeInterceptor>();
        }); 

        builder.Services.AddSwaggerGen();

        builder.Services.AddAkkaInternal();


        // Each callback turns a requested actor type into Props. ChunkContainerActor needs two
        // arguments, converted with ToString, so args must hold at least two entries. The store
        // dispatcher receives this same factory so it can create further actors through it.
        builder.Services.AddSingleton<IActorFactory>(sp =>
        {
            var actorFactory = new DefaultActorFactory();
            actorFactory.RegisterCallBack<FetchChunkDispatcherActor>((system, _) =>
                FetchChunkDispatcherActor.Props(DependencyResolver.For(system).Resolver, Array.Empty<object>()));
            actorFactory.RegisterCallBack<StoreChunkDispatcherActor>((system, _) => 
                StoreChunkDispatcherActor.Props(DependencyResolver.For(system).Resolver, actorFactory));
            actorFactory.RegisterCallBack<ChunkContainerActor>((system, args) =>
                ChunkContainerActor.Props(DependencyResolver.For(system).Resolver, args[0].ToString()!, args[1].ToString()!));

            return actorFactory;
        });
        
        // Create a named client for the LanvoTecClientService, it will match when ILanvoTecClientService is used in constructor injections
        builder.Services.AddHttpClient<ILanvoTecClientService, LanvoTecClientService>(httpClient =>
        {
            // The LinkClientUrl setting must be present; a missing value makes the Uri constructor
            // throw when the client is configured.
            httpClient.BaseAddress = new Uri(builder.Configuration!["LinkClientUrl"]!);
        });

        // Push Service Client
        builder.Services.AddPushServiceClient();

        builder.Services.AddPullServiceClient();

        // Client notification is registered only in service mode, pointing at LinkClientUrl plus
        // "/clientLink".
        if (IsService)
        {
            builder.Services.AddClientNotification(i =>
            {
                i.LanvoTecUrl = builder.Configuration!["LinkClientUrl"]! + @"/clientLink";
                i.ClientName = ApplicationName;
                i.MessageTypes.Add("LanvoTec.BlobService");
            });
        }

        builder.Services.AddSingleton(options);

        builder.Services.AddTransient<AuthHandler>();
        
        builder.Services.AddPushLogsOnRequestFromServer();

        builder.Services.AddHttpClient<ILanvoTecClientService, LanvoTecClientService>(httpClient =>
        {
            httpClient.BaseAddress = new Uri(builder.Configuration!["LinkClientUrl"]!);
        });
        
        
        builder.Services.GetBlobStore(builder.Configuration!);
        builder.Services.AddTransient<IRefCountService, AdjustRefCountService>();
        builder.Services.AddTransient<IUpstreamBlobStoreResolver, ConfigurationUpstreamBlobStoreResolver>();
        builder.Services.AddSingleton<ISqliteProvider, SqliteProvider>();
        builder.Services.AddTransient<IBlobStorePersistence, SqliteBlobStorePersistence>();
        builder.Services.AddTransient<IPullClientCallbackHandlers, PullClientCallbackHandlers>();
        builder.Services.AddTransient<IFileService, FileService>();
        builder.Services.AddTransient<ISyncPullClient, GrpcBlobStoreSyncPullClient>();

        // Hosted services start in registration order, so ConfigureBlobStoreService starts before
        // PrepareDatabaseService.
        builder.Services.AddHostedService<ConfigureBlobStoreService>();
        builder.Services.AddHostedService<PrepareDatabaseService>();
        
        if (IsService)
        {
            builder.Services.AddWindowsService(r =>
            {
                r.ServiceName = ApplicationName;
            });
        }
        
        return builder;
    }
    
    /// <summary>
    /// As a service this returns the folder of the running executable; otherwise it returns the
    /// working directory. Once Run has set the working directory, both cases yield the same path.
    /// </summary>
    public static string GetContentRoot()
    {
        if (IsService)
        {
            return Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName)!;
        }
        else
        {
            return Directory.GetCurrentDirectory();
        }
    }
    
}
