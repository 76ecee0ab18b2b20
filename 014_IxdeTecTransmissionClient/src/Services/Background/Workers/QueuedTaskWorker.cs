/*
 * Drains the shared background task queue, running each dequeued work item in turn and logging its
 * start and end. The inner drain loop runs inside WorkerLogicExecutor.ExecuteAsync. If a work item
 * throws, the executor logs the exception, waits the interval, and then starts draining again.
 */
using IxdeTec.Transmission.Client.Configurations;
using IxdeTec.Transmission.Client.Services.Background.Queues;
using Microsoft.Extensions.Options;

namespace IxdeTec.Transmission.Client.Services.Background.Workers;

public sealed class QueuedTaskWorker(
    IServiceProvider serviceProvider,
    IBackgroundTaskQueue taskQueue,
    IOptions<BackgroundWorkersOptions> backgroundWorkersOptions,
    ILogger<QueuedTaskWorker> logger
    ) : TransmissionProtocolDependantService(serviceProvider, logger)
{
    /// <summary>
    /// This interval defaults to 1 second and only matters as the pause after a work item fails.
    /// </summary>
    private readonly TimeSpan _executionInterval = TimeSpan.FromSeconds(backgroundWorkersOptions.Value.QueuedTaskWorkerIntervalSeconds ?? 1);

    protected override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        Logger.LogInformation("[{WorkerName}] Worker running at: {StartTime}", nameof(QueuedTaskWorker), DateTimeOffset.UtcNow);
        
        var logicExecutor = new WorkerLogicExecutor(
            configuration: new WorkerLogicExecutorConfiguration(_executionInterval, cancellationToken),
            taskQueue: taskQueue,
            logger: Logger);
        
        await logicExecutor.ExecuteAsync(ProcessTaskQueueAsync);
    }

    private async Task ProcessTaskQueueAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // DequeueAsync waits here until an item is available or the token is cancelled. Work
            // items are therefore processed strictly one at a time, in dequeue order.
            var workItem = await taskQueue.DequeueAsync(cancellationToken);
            // The random Guid exists only to pair the start and end log lines of the same item.
            var guid = Guid.NewGuid();

            Logger.LogInformation("[{ClassName}] Processing queue work item: {Guid} is starting.", 
                workItem.Method.DeclaringType?.Name, guid);
            
            // An exception from the item skips the end log and escapes to the executor.
            await workItem(cancellationToken);

            Logger.LogInformation("[{ClassName}] Processing queue work item {Guid} ended.",
                workItem.Method.DeclaringType?.Name, guid);
        }
    }
}
