using System.Threading;
using System.Threading.Tasks;

namespace Garrato.BlobStore.ProgressReporting;

/// <summary>
///     The async implementation of <see cref="IAsyncDelayer" />.  This takes advantage of the
///     <see cref="Task.Delay(TimeSpan, CancellationToken)" /> method to perform the delay.
/// </summary>
public sealed class AsyncDelayer : IAsyncDelayer
{
    /// <summary>
    ///     Delay for the specified time, cancelling when requested.
    /// </summary>
    /// <param name="delay">The amount of time to delay</param>
    /// <param name="cancellationToken">A <see cref="CancellationToken" /> that can be used to cancel the delay</param>
    public async Task Delay(TimeSpan delay, CancellationToken cancellationToken)
    {
        // Cancellation ends the delay early without an exception, so callers cannot tell it apart
        // from a full delay.
        try
        {
            await Task.Delay(delay, cancellationToken);
        }
        catch (TaskCanceledException)
        {
            // ignore the cancellation exception
        }
    }
}
