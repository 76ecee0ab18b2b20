using System.Threading.Channels;

namespace IxdeTec.Transmission.Client.Services.Background.Queues;

/// <summary>
/// Bounded work queue that holds at most one pending item per target method.
/// </summary>
public sealed class DefaultBackgroundTaskQueue : IBackgroundTaskQueue
{
    private readonly Channel<Func<CancellationToken, ValueTask>> _queue;
    /// <summary>
    /// Dedup key is the delegate's MethodInfo: two lambdas for the same method with different
    /// captures count as the same item.
    /// </summary>
    private readonly List<System.Reflection.MethodInfo> _uniqueTasks;

    public DefaultBackgroundTaskQueue(int capacity)
    {
        // Capacity should be set based on the expected application load and
        // number of concurrent threads accessing the queue.            
        // BoundedChannelFullMode.Wait will cause calls to WriteAsync() to return a task,
        // which completes only when space became available. This leads to backpressure,
        // in case too many publishers/calls start accumulating.
        var options = new BoundedChannelOptions(capacity)
        {
            FullMode = BoundedChannelFullMode.Wait
        };
        _queue = Channel.CreateBounded<Func<CancellationToken, ValueTask>>(options);
        _uniqueTasks = [];
    }

    public async ValueTask QueueBackgroundWorkItemAsync(Func<CancellationToken, ValueTask> workItem)
    {
        ArgumentNullException.ThrowIfNull(workItem);

        lock (_uniqueTasks)
        {
            if (_uniqueTasks.Contains(workItem.Method))
            {
                // An item for this method is already waiting; the new one is dropped silently.
                return;
            }

            _uniqueTasks.Add(workItem.Method);
        }

        // Written outside the lock because it may wait for space; the method is already marked
        // pending.
        await _queue.Writer.WriteAsync(workItem);
    }

    public async ValueTask<Func<CancellationToken, ValueTask>> DequeueAsync(CancellationToken cancellationToken)
    {
        var workItem = await _queue.Reader.ReadAsync(cancellationToken);
        lock (_uniqueTasks)
        {
            // Cleared on dequeue, so the same method can be queued again while the previous item
            // is running.
            _uniqueTasks.Remove(workItem.Method);
        }

        return workItem;
    }
}
