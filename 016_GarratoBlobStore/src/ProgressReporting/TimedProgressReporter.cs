/*
 * Keeps the latest value pushed through an IProgressReporting callback and, through Read, yields
 * it once per minute until Stop is called or the token is cancelled. Dispose removes the callback.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Garrato.BlobStore.ProgressReporting;

public class TimedProgressReporter: IDisposable
{
    private long _currentProgress;
    private readonly IProgressReporting _progress;
    private bool _stopped;
    
    private readonly IAsyncDelayer _delayer;
    
    public TimedProgressReporter(IProgressReporting progress, IAsyncDelayer? delayer = null)
    {
        _progress = progress;
        _delayer = delayer ?? new AsyncDelayer();

        progress.RegisterProgressCallBack(ProgressChanged, this);
    }

    private Task ProgressChanged(long e)
    {
        // Only the newest value is kept, so each update overwrites any earlier one not yet read.
        _currentProgress = e;
        return Task.CompletedTask;
    }
    
    public async IAsyncEnumerable<long> Read([EnumeratorCancellation]CancellationToken cancellationToken)
    {
        // Stop is checked only before each wait, so a wait already in progress still ends with one
        // more yielded value after Stop.
        while (!_stopped && ! cancellationToken.IsCancellationRequested)
        {
            await _delayer.Delay(TimeSpan.FromSeconds(60), cancellationToken);
            yield return _currentProgress;
        }    
    }  
    
    public void Stop()
    {
        _stopped = true;
    }

    public void Dispose()
    {
        _progress.DeRegisterProgressCallBack(ProgressChanged, this);
    }
}
