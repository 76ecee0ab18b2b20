/*
 * Periodically schedules the download check on the shared background task queue rather than
 * running it on this worker's own loop. A consumer of that queue, such as QueuedTaskWorker's loop,
 * actually executes the check. Because the class derives from
 * TransmissionProtocolDependantService, it only starts when the new transmission protocol is in
 * use.
 */
using IxdeTec.Transmission.Client.Configurations;
using IxdeTec.Transmission.Client.Services.Background.Queues;
using IxdeTec.Transmission.Client.Services.Transmission.Download;
using Microsoft.Extensions.Options;

namespace IxdeTec.Transmission.Client.Services.Background.Workers;

public class DownloadAvailableFilesWorker : TransmissionProtocolDependantService
{
    private readonly TimeSpan _executionInterval;
    private readonly IBackgroundTaskQueue _taskQueue;
    private readonly DownloadCheck _downloadCheck;

    public DownloadAvailableFilesWorker(
        IServiceProvider serviceProvider,
        IBackgroundTaskQueue taskQueue,
        DownloadCheck downloadCheck,
        IOptions<BackgroundWorkersOptions> backgroundWorkersOptions, 
        ILogger<DownloadAvailableFilesWorker> logger) 
        : base(serviceProvider, logger)
    {
        // With no configured value, the interval defaults to 30 seconds.
        _executionInterval = TimeSpan.FromSeconds(backgroundWorkersOptions.Value.DownloadAvailableFilesWorkerIntervalSeconds ?? 30);
        _taskQueue = taskQueue;
        _downloadCheck = downloadCheck;
    }

    protected override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        Logger.LogInformation("[{ClassName}] Worker running at: {StartTime}", nameof(DownloadAvailableFilesWorker), DateTimeOffset.UtcNow);
        
        var logicExecutor = new WorkerLogicExecutor(
            configuration: new WorkerLogicExecutorConfiguration(_executionInterval, cancellationToken),
            taskQueue: _taskQueue,
            logger: Logger);
        
        // The method group is enqueued again every interval until cancellation. The token given to
        // RunAsync comes from whoever dequeues it, not from this worker.
        await logicExecutor.ExecuteQueuedAsync(_downloadCheck.RunAsync);
    }
}
