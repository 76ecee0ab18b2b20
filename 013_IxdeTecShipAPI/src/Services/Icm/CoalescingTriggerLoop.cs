using System.Threading.Channels;

namespace IxdeTec.Ship.API.Services.Icm;

/// <summary>
/// Runs an action whenever it is triggered and also on a fixed interval.
/// High volume of triggers collapses to at most one immediate run per action duration.
/// </summary>
public sealed class CoalescingTriggerLoop
{
    /// <summary>
    /// Capacity 1 with DropWrite means any number of triggers arriving during a run leave just one
    /// pending wake-up.
    /// </summary>
    private readonly Channel<bool> _triggers = Channel.CreateBounded<bool>(
        new BoundedChannelOptions(1)
        {
            // If already triggered, we wait for the action to finish and then look for more work.
            // We don't need to catch every trigger event, as we are processing queues.
            FullMode = BoundedChannelFullMode.DropWrite,
            SingleReader = true
        });

    /// <summary>
    /// Never blocks; the write is dropped if a trigger is already pending.
    /// </summary>
    public void Trigger()
        => _triggers.Writer.TryWrite(true);

    public async Task RunAsync(Func<CancellationToken, Task> action, TimeSpan interval, CancellationToken cancellationToken)
    {
        // The action runs first, before any wait, so the first run happens at once on start.
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            await action(cancellationToken);

            // The linked source ends the wait after the interval, so the action still runs without
            // triggers; the outer token still stops the loop.
            using var tickSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            tickSource.CancelAfter(interval);

            try
            {
                // A trigger that arrived during the previous run is already in the channel, so the
                // next run starts straight away.
                await _triggers.Reader.ReadAsync(tickSource.Token);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Timer elapsed
            }
        }
    }
}
