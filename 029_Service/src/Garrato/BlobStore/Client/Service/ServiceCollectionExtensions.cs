/*
 * Registers an Akka.NET actor system named "BlobTransfer" and routes its logging to Serilog at
 * Info level. On startup it creates one top-level DatabaseActor named "database-actor" and records
 * it in the actor registry under its type. The actor factory is taken from the container, so
 * IActorFactory must be registered before the system starts.
 */
using Akka.Hosting;
using Akka.Logger.Serilog;
using Garrato.BlobStore.Actors;
using Garrato.BlobStore.Persistence.Sqlite.Actors;
using Microsoft.Extensions.Options;

namespace Garrato.BlobStore.Client.Service;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddAkkaInternal(this IServiceCollection services)
    {
        services.AddAkka("BlobTransfer", configurationBuilder =>
        {
            configurationBuilder
                .ConfigureLoggers(setup =>
                {
                    // Clearing the default loggers first leaves Serilog as the only sink for Akka
                    // log events.
                    setup.ClearLoggers();
                    setup.AddLogger<SerilogLogger>();
                    setup.LogLevel = Akka.Event.LogLevel.InfoLevel;
                    setup.LogConfigOnStart = false;
                    setup.LogMessageFormatter = typeof(SerilogLogMessageFormatter);
                })
                .WithActors((system, registry, resolver) =>
                {
                    var actorFactory = resolver.GetService<IActorFactory>();
                    var databaseActor = system.ActorOf(DatabaseActor.Props(resolver, actorFactory), "database-actor");
                    registry.Register<DatabaseActor>(databaseActor);
                });
        });

        return services;
    }
}
