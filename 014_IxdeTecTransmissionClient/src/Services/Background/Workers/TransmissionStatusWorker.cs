/*
 * Polls the LanvoTec client service for the cloud connection status on a WorkerLogicExecutor
 * interval, by default every 30 seconds. Each run opens a new DI scope and tells the transmission
 * status service whether the connection is established or closed. It writes to the ICM activity
 * log only when the status differs from the previous run. That previous status lives in
 * _cloudLinkUp on the worker instance, so it carries over from one run to the next.
 */
using IxdeTec.Transmission.Client.Configurations;
using IxdeTec.Transmission.Client.Services.Background.Queues;
using IxdeTec.Transmission.Client.Services.Icm;
using IxdeTec.Transmission.Client.Services.Transmission.Services;
using LanvoTec.Services.DigitalPlaformClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace IxdeTec.Transmission.Client.Services.Background.Workers;

public class TransmissionStatusWorker : TransmissionProtocolDependantService
{
    private readonly TimeSpan _executionInterval;
    private readonly IServiceProvider _serviceProvider;
    private readonly IBackgroundTaskQueue _taskQueue;
    private readonly IcmActivityLog _activityLog;
    private readonly ILogger<TransmissionStatusWorker> _logger;
    /// <summary>
    /// Null until the first run, so the first status seen always differs and is logged. Example:
    /// the statuses false, false, true give one CloudLinkDown entry, then one CloudLinkUp entry.
    /// </summary>
    private bool? _cloudLinkUp;

    public TransmissionStatusWorker(IServiceProvider serviceProvider, IBackgroundTaskQueue taskQueue,
        IOptions<BackgroundWorkersOptions> backgroundWorkersOptions, IcmActivityLog activityLog, ILogger<TransmissionStatusWorker> logger) : base(
        serviceProvider, logger)
    {
        // Falls back to 30 seconds when the option is not set.
        _executionInterval = TimeSpan.FromSeconds(backgroundWorkersOptions.Value.TransmissionStatusWorkerIntervalSeconds ?? 30);
        _serviceProvider = serviceProvider;
        _taskQueue = taskQueue;
        _activityLog = activityLog;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("[{WorkerName}] Worker running at: {StartTime}", nameof(TransmissionStatusWorker), DateTimeOffset.UtcNow);
        var executionConfiguration = new WorkerLogicExecutorConfiguration(_executionInterval, cancellationToken);
        var workLogicExecutor = new WorkerLogicExecutor(executionConfiguration, _taskQueue, _logger);
        await workLogicExecutor.ExecuteAsync(DoWorkAsync);
    }

    private async Task DoWorkAsync(CancellationToken cancellationToken)
    {
        // A new scope per run gives each poll its own instances of the scoped services and
        // disposes them when the run ends.
        using var scope = _serviceProvider.CreateScope();
        var transmissionStatusService = scope.ServiceProvider.GetRequiredService<ITransmissionStatusService>();
        var lanvoTecClientService = scope.ServiceProvider.GetRequiredService<ILanvoTecClientService>();

        var connectionStatus = await lanvoTecClientService.GetConnectionStatus(cancellationToken);
        if (connectionStatus)
        {
            await transmissionStatusService.ConnectionEstablished(cancellationToken);
        }
        else
        {
            await transmissionStatusService.ConnectionClosed(cancellationToken);
        }

        // The status service is told on every run; only the activity log is limited to changes.
        if (_cloudLinkUp == connectionStatus)
        {
            return;
        }

        _cloudLinkUp = connectionStatus;
        if (connectionStatus)
        {
            await _activityLog.AddAsync(
                type: "CloudLinkUp",
                message: "Online");
            return;
        }

        await _activityLog.AddAsync(
            type: "CloudLinkDown",
            message: "Offline",
            isProblem: true);
    }
}
