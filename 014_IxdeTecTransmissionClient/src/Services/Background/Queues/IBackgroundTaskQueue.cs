/*
 * Queues asynchronous work items that take a cancellation token, for a consumer to dequeue and
 * invoke.
 */
namespace IxdeTec.Transmission.Client.Services.Background.Queues;

public interface IBackgroundTaskQueue
{
    ValueTask QueueBackgroundWorkItemAsync(Func<CancellationToken, ValueTask> workItem);
    ValueTask<Func<CancellationToken, ValueTask>> DequeueAsync(CancellationToken cancellationToken);
}
