/*
 * Tracks sync progress counts and passes the current byte count to callbacks registered per owner.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Garrato.BlobStore;

public class SyncReport : IProgressReporting
{
    private Dictionary<object, Func<long, Task>> _progressCallbacks = new();

    public int TotalChunks { get; set; }

    public int ChunksTransferred { get; set; }

    public long BytesTransferred { get; set; }

    public long TotalBytes { get; set; }

    public void ReportProgress()
    {
        // Callbacks run one after another on a separate task, so ReportProgress returns before
        // they finish and their exceptions are not observed here.
        Task.Factory.StartNew(async () =>
        {
            foreach (var callback in this._progressCallbacks.Values)
            {
                await callback(BytesTransferred);
            }
        });
    }

    public void RegisterProgressCallBack(Func<long, Task> progressCallBack, object owner)
    {
        // One callback per owner; registering the same owner twice throws.
        if (!_progressCallbacks.TryAdd(owner, progressCallBack))
        {
            throw new InvalidOperationException("Owner already registered");
        }
    }

    public void DeRegisterProgressCallBack(Func<long, Task> progressCallBack, object owner)
    {
        // Removes by owner only; the callback argument is not compared.
        _progressCallbacks.Remove(owner);
    }
}
