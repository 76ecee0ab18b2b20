/*
 * Drives first-time setup of the link installation through three paths. If an installation id is
 * known, it reads service information, updates the link when its version is below 14.0, and
 * upserts success data. If no id exists but the installation is initialized, it activates the
 * installation. Otherwise it starts or installs the link. DoWorkAsync returns true only when the
 * success upsert succeeds, and it also sets the cache's initialized flag there, which
 * InstallationMonitoringWorker waits for. Every other path returns false. ExecuteAsync passes
 * DoWorkAsync to WorkerLogicExecutor.ExecuteAsyncUntil, with a 15-second default interval.
 */
using System;
using System.Net;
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
using IxdeTec.Transmission.Client.Services.Link.LinkWindowsProcessManager;
using IxdeTec.Transmission.Client.Services.MemoryCache.Link;
using LanvoTec.Services.DigitalPlaformClient;

namespace IxdeTec.Transmission.Client.Services.Background.Workers;

#nullable enable
public class StartupWorker : BackgroundService
{
    private readonly TimeSpan _executionInterval;
    private readonly IServiceProvider _serviceProvider;
    private readonly IBackgroundTaskQueue _taskQueue;
    private readonly ILogger<StartupWorker> _logger;
    /// <summary>
    /// Compared with System.Version ordering: a reported "13.2" is lower and triggers an update,
    /// while "14.0" or "14.1" is not.
    /// </summary>
    private readonly Version _minimalLinkSupportedVersion = new Version(14, 0);

    public StartupWorker(IServiceProvider serviceProvider, IBackgroundTaskQueue taskQueue,
        IOptions<BackgroundWorkersOptions> backgroundWorkersOptions, ILogger<StartupWorker> logger)
    {
        _executionInterval = TimeSpan.FromSeconds(backgroundWorkersOptions.Value.StartupWorkerIntervalSeconds ?? 15);
        _serviceProvider = serviceProvider;
        _taskQueue = taskQueue;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("[{WorkerName}] Worker running at: {StartTime}",
            nameof(StartupWorker), DateTimeOffset.UtcNow);
        
        var workerLogicExecutorConfiguration = new WorkerLogicExecutorConfiguration(
            ExecutionInterval: _executionInterval,
            CancellationToken: cancellationToken);
        var executor = new WorkerLogicExecutor(workerLogicExecutorConfiguration, _taskQueue, _logger);

        // ExecuteAsyncUntil receives the bool-returning DoWorkAsync, unlike
        // InstallationMonitoringWorker, which uses ExecuteAsync.
        await executor.ExecuteAsyncUntil(DoWorkAsync);
    }

    private async Task<bool> DoWorkAsync(CancellationToken cancellationToken)
    {
        using var scope = _serviceProvider.CreateScope();

        var linkInstallationDetailsRetriever = scope.ServiceProvider.GetRequiredService<ILinkInstallationDetailsRetriever>();
        var linkClientApi = scope.ServiceProvider.GetRequiredService<ILanvoTecClientService>();
        var linkWindowsProcessManager = scope.ServiceProvider.GetRequiredService<ILinkWindowsProcessManager>();
        var linkIntegrationService = scope.ServiceProvider.GetRequiredService<ILinkIntegrationService>();
        var linkCache = scope.ServiceProvider.GetRequiredService<ILinkCache>();
        // Called without the updateCache argument that InstallationMonitoringWorker sets to false.
        // The tuple decides the branch: a present id is checked first, then the initialized flag.
        var (linkInstallationId, installationInitialized) = await linkInstallationDetailsRetriever.GetLinkInstallationIdAsync();
        if (linkInstallationId != null)
        {
            var infoResult = await linkClientApi.GetServiceInformation("LanvoTec", cancellationToken);
            if (!infoResult.IsSuccessful)
            {
                // NotFound is treated as the service not being ready and logged as information,
                // while any other status is logged as an error. Both return false.
                if (infoResult.Error == HttpStatusCode.NotFound)
                {
                    _logger.LogInformation("[{ClassName}] Service information from Link client is not available yet",
                        nameof(StartupWorker));
                    return false;
                }

                _logger.LogError("[{ClassName}] Error while getting service information, received status code: {Error}",
                    nameof(StartupWorker), infoResult.Error);
                return false;
            }
            
            var serviceInfo = infoResult.Value;
            var linkVersion = new Version(serviceInfo.Version);
            _logger.LogInformation("[{ClassName}] Installed Link version: {LinkVersion}", nameof(StartupWorker), linkVersion);

            // An update happens before the success upsert below, so success data is recorded only
            // for a version at or above the minimum.
            if (linkVersion < _minimalLinkSupportedVersion)
            {
                var updateResult = await linkWindowsProcessManager.UpdateLinkAsync();
                // A failed update is upserted as failure data with the current id. The run then
                // returns false without setting the initialized flag.
                var updateProcessResult = await HandleLinkProcessResultAsync(updateResult, linkIntegrationService,
                    linkInstallationId, cancellationToken);
                if (!updateProcessResult)
                {
                    return false;
                }
            }

            var upsertResult =
                await linkIntegrationService.UpsertLinkIntegrationDataAsync(UpsertLinkIntegrationData.Success(linkInstallationId.Value),
                    cancellationToken);

            // Only this branch returns true and marks the link as initialized in the cache.
            if (upsertResult)
            {
                _logger.LogInformation("[{ClassName}] Worker logic ended successfully", nameof(StartupWorker));
                linkCache.SetLinkInitialized(true);
                return true;
            }

            return false;
        }

        // No id is known yet but the installation is initialized, so it must be activated with the
        // stored activation code.
        if (installationInitialized)
        {
            _logger.LogInformation("[{ClassName}] Activating Link installation.", nameof(StartupWorker));

            var activationCode = await linkInstallationDetailsRetriever.GetActivationCodeAsync();
            try
            {
                // A successful activation only logs. The method still reaches the final return
                // false, so a later run has to pick up the id through the first branch.
                var response = await linkClientApi.ActivateUnattendedInstallation(activationCode, cancellationToken);
                _logger.LogInformation("[{ClassName}] Successfully activated installation, installation id is: {InstallationId}",
                    nameof(StartupWorker), response.InstallationId);
            }
            catch (ArgumentException argumentException)
            {
                // Only ArgumentException is caught here; any other exception leaves DoWorkAsync.
                // The cached activation code is cleared, and failure data is upserted with a null
                // id.
                _logger.LogError("[{ClassName}] Activation installation request ended up with 4xx code, ExceptionMessage: {ExceptionMessage}",
                    nameof(StartupWorker), argumentException.Message);
                linkCache.SetActivationCode(null);
                await linkIntegrationService.UpsertLinkIntegrationDataAsync(
                    UpsertLinkIntegrationData.Failure(null, "Activation Link installation failed with message: " + argumentException.Message),
                    cancellationToken);
            }
        }
        else
        {
            // The start or install outcome is recorded as failure data when it fails, but the run
            // returns false either way.
            var startResult = await linkWindowsProcessManager.StartOrInstallLinkAsync();
            await HandleLinkProcessResultAsync(startResult, linkIntegrationService, linkInstallationId, cancellationToken);
        }

        return false;
    }

    /// <summary>
    /// Turns a process-manager result into a bool: on failure it upserts failure data with the
    /// given id and details, then returns false. The upsert's own result is not checked.
    /// </summary>
    private static async Task<bool> HandleLinkProcessResultAsync((bool success, string details) linkProcessResult, ILinkIntegrationService linkIntegrationService, Guid? linkInstallationId, CancellationToken cancellationToken)
    {
        if (!linkProcessResult.success)
        {
            await linkIntegrationService.UpsertLinkIntegrationDataAsync(
                UpsertLinkIntegrationData.Failure(linkInstallationId, linkProcessResult.details),
                cancellationToken);

            return false;
        }

        return true;
    }
}
