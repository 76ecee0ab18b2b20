/*
 * Periodically checks whether the installation id reported by the installation details retriever
 * differs from the id held in the link cache. When it differs, the worker upserts link integration
 * data with the new id and then caches it. ExecuteAsync builds a WorkerLogicExecutor from the
 * configured interval and the host's stopping token and hands it DoWorkAsync. Each run creates its
 * own DI scope for the cache, retriever and integration service. A run does nothing until the
 * cache reports the link as initialized and holds an installation id; StartupWorker sets that
 * initialized flag on its success path.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using IxdeTec.Transmission.Client.Configurations;
using IxdeTec.Transmission.Client.DomainEntities.LinkIntegration;
using IxdeTec.Transmission.Client.Services.Background.Queues;
using IxdeTec.Transmission.Client.Services.Link.LinkInstallationDetailsRetriever;
using IxdeTec.Transmission.Client.Services.Link.LinkIntegration;
using IxdeTec.Transmission.Client.Services.MemoryCache.Link;

namespace IxdeTec.Transmission.Client.Services.Background.Workers;

#nullable enable
public class InstallationMonitoringWorker : BackgroundService
{
    private readonly TimeSpan _executionInterval;
    private readonly IServiceProvider _serviceProvider;
    private readonly IBackgroundTaskQueue _taskQueue;
    private readonly ILogger<InstallationMonitoringWorker> _logger;

    public InstallationMonitoringWorker(IServiceProvider serviceProvider, IBackgroundTaskQueue taskQueue,
        IOptions<BackgroundWorkersOptions> backgroundWorkersOptions, ILogger<InstallationMonitoringWorker> logger)
    {
        // A missing option falls back to 1800 seconds, which is 30 minutes between checks.
        _executionInterval = TimeSpan.FromSeconds(backgroundWorkersOptions.Value.InstallationMonitoringWorkerIntervalSeconds ?? 1800);
        _serviceProvider = serviceProvider;
        _taskQueue = taskQueue;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // TotalMinutes turns the interval into minutes for the log, so the default 1800 seconds
        // logs as 30.
        _logger.LogInformation("[{WorkerName}] Worker running at: {StartTime}, checking every {Minutes} minutes",
            nameof(InstallationMonitoringWorker), DateTimeOffset.UtcNow, _executionInterval.TotalMinutes);
        
        var workerLogicExecutorConfiguration = new WorkerLogicExecutorConfiguration(
            ExecutionInterval: _executionInterval,
            CancellationToken: stoppingToken);
        var executor = new WorkerLogicExecutor(workerLogicExecutorConfiguration, _taskQueue, _logger);

        await executor.ExecuteAsync(DoWorkAsync);
    }

    private async Task DoWorkAsync(CancellationToken cancellationToken)
    {
        // A new scope per run means scoped services are resolved fresh for each check and disposed
        // when the run ends.
        using var scope = _serviceProvider.CreateScope();

        var linkCache = scope.ServiceProvider.GetRequiredService<ILinkCache>();
        var linkInstallationDetailsRetriever = scope.ServiceProvider.GetRequiredService<ILinkInstallationDetailsRetriever>();
        var linkIntegrationService = scope.ServiceProvider.GetRequiredService<ILinkIntegrationService>();

        try
        {
            var linkInitialized = linkCache.GetLinkInitialized();

            // Monitoring only makes sense after StartupWorker has finished initial setup and set
            // this flag.
            if (!linkInitialized)
            {
                _logger.LogDebug("[{ClassName}] Link installation is not yet initialized in the cache, skip monitoring",
                    nameof(InstallationMonitoringWorker));
                return;
            }

            var alreadyCachedLinkInstallationId = linkCache.GetInstallationId();
            if (alreadyCachedLinkInstallationId == null)
            {
                _logger.LogDebug(
                    "[{ClassName}] Link installation id is not yet initialized in the cache, skip monitoring",
                    nameof(InstallationMonitoringWorker));
                return;
            }

            // The retrieved id is not written to the cache here; it is stored only after a successful
            // upsert, so the comparison still sees the old id on later runs.
            var (linkInstallationId, _) = await linkInstallationDetailsRetriever.GetLinkInstallationIdAsync(updateCache: false);
            // A null retrieved id is ignored rather than treated as a change. For example, cached
            // A and retrieved B leads to an upsert; cached A and retrieved A, or retrieved null,
            // does nothing.
            if (linkInstallationId.HasValue
                && linkInstallationId.Value != alreadyCachedLinkInstallationId.Value)
            {
                _logger.LogInformation(
                    "[{ClassName}] Installation id changed from: {AlreadyCachedLinkInstallationId} to: {InstallationId}. Update link integration data",
                    nameof(InstallationMonitoringWorker), alreadyCachedLinkInstallationId.Value,
                    linkInstallationId.Value);

                var updateResult =
                    await linkIntegrationService.UpsertLinkIntegrationDataAsync(
                        UpsertLinkIntegrationData.Success(linkInstallationId.Value),
                        cancellationToken);

                // On failure the method returns before the cache update below, so the cached id
                // keeps its old value.
                if (!updateResult.IsSuccessful)
                {
                    _logger.LogError(updateResult.Error,
                        "[{ClassName}] Error when updating link integration data", nameof(InstallationMonitoringWorker));
                    return;
                }

                linkCache.SetInstallationId(linkInstallationId);
            }
        }
        catch (Exception e)
        {
            // Any exception from the cache, retriever or upsert is logged and swallowed, so the
            // run completes normally and the executor is not stopped by it.
            _logger.LogError(e, "[{ClassName}] Error during installation monitoring", nameof(InstallationMonitoringWorker));
        }
    }
}
