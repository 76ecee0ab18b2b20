using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LanvoTec.DatabaseMigration
{
    public static class IServiceCollectionExtensions
    {
        /// <summary>
        ///     Adds services to perform asynchronous migration after the host has been started.
        /// </summary>
        /// <typeparam name="TContext">
        ///     The context type for which to apply migrations when the host is started.
        /// </typeparam>
        /// <param name="services">The services collection to register the service(s) in.</param>
        /// <param name="retryDelay">
        ///     The retry delay to use for re-trying migrations after a failed/in-flight migration.
        ///     Defaults to 30 seconds.
        /// </param>
        /// <returns>The services collection provided via the <paramref name="services" /> parameter.</returns>
        public static IServiceCollection AddDatabaseMigrationAfterStartup<TContext>(
            this IServiceCollection services, TimeSpan? retryDelay = null)
            where TContext : DbContext
        {
            // Makes the call idempotent per context type; a second call, even with a different
            // retry delay, changes nothing.
            if (services.Any(d =>
                    d.ServiceType == typeof(DatabaseMigrationGate<TContext>)))
            {
                // The context has already been added in this service collection
                return services;
            }

            // The interceptor is only registered here; it still has to be added to the DbContext
            // options to take effect.
            services.AddSingleton<DatabaseMigrationGate<TContext>>();
            services
                .AddSingleton<
                    WaitForDatabaseMigrationInterceptor<TContext>>();

            // Inserted at index 0 so this hosted service starts before those registered earlier,
            // letting it register the stopping callback and begin migrating first.
            services.Insert(0, ServiceDescriptor.Singleton<IHostedService>(
                sp =>
                {
                    var scopeFactory = sp.GetRequiredService<IServiceScopeFactory>();
                    var gate = sp.GetRequiredService<DatabaseMigrationGate<TContext>>();
                    var lifetime = sp.GetRequiredService<IHostApplicationLifetime>();
                    var logger = sp
                        .GetRequiredService<ILogger<DatabaseMigrationService<TContext>>>();

                    return new DatabaseMigrationService<TContext>(scopeFactory,
                        gate,
                        lifetime,
                        logger,
                        retryDelay ?? TimeSpan.FromSeconds(30)
                    );
                }));

            return services;
        }
    }
}
