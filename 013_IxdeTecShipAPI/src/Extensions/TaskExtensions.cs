namespace IxdeTec.Ship.API.Extensions;

public static class TaskExtensions
{
    /// <summary>
    /// Returns true if the task finished, even if it faulted or was cancelled, and false on timeout
    /// or cancellation. -1 waits without limit. The task's own exception is never observed here.
    /// </summary>
    public static async Task<bool> WaitAsync(this Task task, int timeLimit = -1, CancellationToken ct = default)
    {
        // IsCompleted already covers the faulted case.
        if (task.IsCompleted || task.IsFaulted)
            return true;
        try
        {
            using var localCts = new CancellationTokenSource();
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, localCts.Token);
            var first = await Task.WhenAny(task, Task.Delay(timeLimit, linkedCts.Token));
            if (first != task)
                return false; // The delay fired first → timed out
            
            // Stops the pending delay so its timer is released once the task wins.
            localCts.Cancel(); // Cancel the delay so it doesn't remain active
            return true; // Successfully completed
        }
        catch (TaskCanceledException)
        {
            return false; // The delay was canceled
        }
    }
}
