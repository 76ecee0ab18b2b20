/*
 * Every 30 seconds by default, checks whether the local Link installation reports an installation
 * id, and if it does, opens the ship API live connection. Each pass resolves both services from a
 * fresh DI scope, which is disposed when the pass ends. Unlike the other workers, this one derives
 * directly from BackgroundService, so it starts regardless of the transmission protocol. Failures
 * other than an HTTP error in the id lookup propagate to WorkerLogicExecutor, which logs them and
 * retries after the interval.
 */
using IxdeTec.Transmission.Client.Configurations;
using IxdeTec.Transmission.Client.Services.Background.Queues;
using IxdeTec.Transmission.Client.Services.LiveConnection.ShipApi;
using LanvoTec.Services.DigitalPlaformClient;
using Microsoft.Extensions.Options;

namespace IxdeTec.Transmission.Client.Services.Background.Workers;

public class ShipApiLiveConnectionWorker : BackgroundService
{
    private readonly TimeSpan _executionInterval;
    private readonly IServiceProvider _serviceProvider;
    private readonly IBackgroundTaskQueue _taskQueue;
    private readonly ILogger<ShipApiLiveConnectionWorker> _logger;

    public ShipApiLiveConnectionWorker(
        IServiceProvider serviceProvider,
        IBackgroundTaskQueue taskQueue,
        IOptions<BackgroundWorkersOptions> backgroundWorkersOptions,
        ILogger<ShipApiLiveConnectionWorker> logger)
    {
        _executionInterval = TimeSpan.FromSeconds(backgroundWorkersOptions.Value.ShipApiLiveConnectionWorkerIntervalSeconds ?? 30);
        _serviceProvider = serviceProvider;
        _taskQueue = taskQueue;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("[{WorkerName}] Worker running at: {StartTime}", nameof(ShipApiLiveConnectionWorker), DateTimeOffset.UtcNow);
        
        var logicExecutor = new WorkerLogicExecutor(
            configuration: new WorkerLogicExecutorConfiguration(_executionInterval, cancellationToken),
            taskQueue: _taskQueue,
            logger: _logger);
        
        await logicExecutor.ExecuteAsync(DoWorkAsync); 
    }
    
    private async Task DoWorkAsync(CancellationToken cancellationToken)
    {
        // A new scope on every pass means scoped services are created per check and disposed at
        // the end of DoWorkAsync.
        using var scope = _serviceProvider.CreateScope();
        
        var dpClientService = scope.ServiceProvider
            .GetRequiredService<ILanvoTecClientService>();
        
        var shipApiLiveConnectionService = scope.ServiceProvider
            .GetRequiredService<IShipApiLiveConnectionService>();

        var isLinkActivated = await IsLinkActivated(dpClientService, cancellationToken);

        // When Link is not activated, the pass ends quietly with an info log. The executor then
        // retries after the interval, so activation is picked up later without a restart.
        if (!isLinkActivated)
        {
            _logger.LogInformation("[{ClassName}] In order to run this service Link must be installed and activated firstly", nameof(ShipApiLiveConnectionWorker));
            return;
        }
        
        // The executor's next pass starts only after this awaited call returns and the interval
        // has elapsed.
        await shipApiLiveConnectionService.OpenConnection(cancellationToken);
    }

    private async Task<bool> IsLinkActivated(
        ILanvoTecClientService dpClientService, 
        CancellationToken cancellationToken)
    {
        try
        {
            var installationId = await dpClientService.GetInstallationId(cancellationToken);
            
            // Guid.Empty counts as not activated, the same as a failed request.
            return installationId != Guid.Empty;
        }
        catch (HttpRequestException ex)
        {
            _logger.LogInformation("[{ClassName}] Link has no installation id, StatusCode: {StatusCode}", 
                nameof(ShipApiLiveConnectionWorker), ex.StatusCode);
            
            // Only HttpRequestException is turned into false; any other exception reaches the
            // executor's error log.
            return false;
        }
    }
}
