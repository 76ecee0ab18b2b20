using System.Diagnostics;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LanvoTec.DatabaseMigration
{
    /// <summary>
    ///     A hosted service that applies migrations for DbContext type <typeparamref name="TContext" />
    ///     asynchronously/after the application startup.
    ///     Applications that need to perform e.g. data migrations prior to accepting requests can inject
    ///     <see cref="DatabaseMigrationGate{TContext}" /> and wait for it to be completed.
    /// </summary>
    /// <typeparam name="TContext">
    ///     The context type for which to apply migrations when this service is started.
    /// </typeparam>
    public sealed class DatabaseMigrationService<TContext>(
        IServiceScopeFactory scopeFactory,
        DatabaseMigrationGate<TContext> gate,
        IHostApplicationLifetime lifetime,
        ILogger<DatabaseMigrationService<TContext>> logger,
        TimeSpan retryDelay) : BackgroundService
        where TContext : DbContext
    {
        private IServiceScopeFactory _scopeFactory = scopeFactory;
        private DatabaseMigrationGate<TContext> _gate = gate;
        private IHostApplicationLifetime _lifetime = lifetime;
        private ILogger<DatabaseMigrationService<TContext>> _logger = logger;
        private TimeSpan _retryDelay = retryDelay;

        /// <summary>
        /// Cancelling the gate on shutdown releases any connection opener still waiting, so it does
        /// not block the host from stopping.
        /// </summary>
        public override Task StartAsync(CancellationToken cancellationToken)
        {
            _lifetime.ApplicationStopping.Register(_gate.SetCanceled);

            return base.StartAsync(cancellationToken);
        }

        public override Task StopAsync(CancellationToken cancellationToken)
        {
            _gate.SetCanceled();
            return base.StopAsync(cancellationToken);
        }

        /// <summary>
        /// Retries until migration succeeds or the host stops; the gate opens only on success.
        /// </summary>
        protected override async Task ExecuteAsync(
            CancellationToken stoppingToken)
        {
            // Must run before the first await so the async-local flag is inherited by MigrateAsync
            // and its connection openings.
            DatabaseMigrationGate<TContext>.MarkCurrentFlowAsMigration();

            var stopwatch = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    // A fresh scope per attempt so a context left broken by a failed attempt is
                    // not reused.
                    await using var scope = _scopeFactory.CreateAsyncScope();
                    var dbContext = scope.ServiceProvider.GetRequiredService<TContext>();
                    await dbContext.Database.MigrateAsync(stoppingToken);

                    _gate.SetCompleted();
                    _logger.LogInformation("[{ClassName}] Migrated {Context} in {ElapsedMs} ms", nameof(DatabaseMigrationService<TContext>), typeof(TContext).Name, stopwatch.ElapsedMilliseconds);
                    break;
                }
                catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                {
                    this._logger.LogError(ex, "[{ClassName}] Migrating {Context} failed, retrying in {RetryDelay}", nameof(DatabaseMigrationService<TContext>), typeof(TContext).Name, _retryDelay);
                }
                // Reached only after a failed attempt; cancellation during the delay throws and
                // ends the service.
                await Task.Delay(_retryDelay, stoppingToken);
            }
        }
    }
}
