// Stand-in for the upstream blob store server (the product's dp-blobstore-public-service), which is not in
// this repository. It serves the Proto.Sync contract (PushService, PullService with ListRemoteBlobChunkInfo)
// over HTTP/2 and keeps chunks with the project's own blob-store libraries (006/016 streams, 026 SQLite store).
// Start: dotnet run --project stubs/BlobStoreUpstream -- --urls http://localhost:5010 --Store /tmp/upstream/
using Akka.DependencyInjection;
using Akka.Hosting;
using BlobStoreUpstream;
using Garrato.BlobStore.Actors;
using Garrato.BlobStore.Client;
using Garrato.BlobStore.Client.Service.Grpc;
using Garrato.BlobStore.Configuration;
using Garrato.BlobStore.Persistence;
using Garrato.BlobStore.Persistence.Sqlite;
using Garrato.BlobStore.Persistence.Sqlite.Actors;
using Garrato.BlobStore.Persistence.Sqlite.Providers;
using Garrato.BlobStore.Persistence.Sqlite.Services;
using Microsoft.AspNetCore.Server.Kestrel.Core;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(k => k.ConfigureEndpointDefaults(o => o.Protocols = HttpProtocols.Http2));

var store = builder.Configuration["Store"] ?? "upstream-store/";
if (!store.EndsWith('/')) store += "/";
builder.Services.AddSingleton(new BlobStoreOptions
{
    ChunkStorePath = store + "ChunkStore/",
    BlobStorePersistence = "Data Source=" + store + "ChunkStore.db; Pooling=True;",
});
builder.Services.AddSingleton<IActorFactory>(_ =>
{
    var actorFactory = new DefaultActorFactory();
    actorFactory.RegisterCallBack<FetchChunkDispatcherActor>((system, _) =>
        FetchChunkDispatcherActor.Props(DependencyResolver.For(system).Resolver));
    actorFactory.RegisterCallBack<StoreChunkDispatcherActor>((system, _) =>
        StoreChunkDispatcherActor.Props(DependencyResolver.For(system).Resolver, actorFactory));
    actorFactory.RegisterCallBack<ChunkContainerActor>((system, a) =>
        ChunkContainerActor.Props(DependencyResolver.For(system).Resolver, a[0].ToString()!, a[1].ToString()!));
    return actorFactory;
});
builder.Services.AddAkka("BlobStoreUpstream", b => b.WithActors((system, registry, resolver) =>
    registry.Register<DatabaseActor>(system.ActorOf(DatabaseActor.Props(resolver, resolver.GetService<IActorFactory>()), "database-actor"))));
builder.Services.AddSingleton<ISqliteProvider, SqliteProvider>();
builder.Services.AddTransient<IFileService, FileService>();
builder.Services.AddTransient<IBlobStorePersistence, SqliteBlobStorePersistence>();
builder.Services.AddTransient<IRefCountService, TreeRefCountService>();
builder.Services.AddTransient<IPullClientCallbackHandlers, PullClientCallbackHandlers>();
builder.Services.AddGrpc(o =>
{
    o.MaxReceiveMessageSize = 16 * 1024 * 1024;
    o.MaxSendMessageSize = 16 * 1024 * 1024;
});

var app = builder.Build();
await app.Services.GetRequiredService<ISqliteProvider>().InitializeDatabase();

// 029 reaches the server under this path (ConfigureBlobStoreService) and sends the LanvoTec client's token.
app.UsePathBase("/api/dp-blobstore-public-service");
app.Use(async (context, next) =>
{
    var authorization = context.Request.Headers.Authorization.ToString();
    if (!authorization.StartsWith("Bearer ") || authorization.Length <= "Bearer ".Length)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }

    await next();
});
app.MapGrpcService<UpstreamPushService>();
app.MapGrpcService<UpstreamPullService>();
app.Run();
