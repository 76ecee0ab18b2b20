using System.Threading;
using System.Threading.Tasks;
using IxdeTec.Client.LiveConnection;
using IxdeTec.Transmission.Client.Services.Background.Queues;
using IxdeTec.Transmission.Client.Services.Icm;
using IxdeTec.Transmission.Client.Services.Transmission.Download;

namespace IxdeTec.Transmission.Client.Services.LiveConnection.ShipApi.Handlers;

/// <summary>
/// Handles a sync request from the server: records the request in the
/// activity log and reuses the existing DownloadCheck mechanism to fetch
/// pending files from the Download Queue.
/// </summary>
public class SyncNowLiveConnectionHandler : IShipApiLiveConnectionHandler
{
    private SyncNow _syncNow;
    private readonly IcmActivityLog _activityLog;
    private readonly DownloadCheck _downloadCheck;
    private readonly IBackgroundTaskQueue _taskQueue;

    public SyncNowLiveConnectionHandler(SyncNow syncNow,
        IcmActivityLog activityLog,
        DownloadCheck downloadCheck,
        IBackgroundTaskQueue taskQueue)
    {
        _syncNow = syncNow;
        _activityLog = activityLog;
        _downloadCheck = downloadCheck;
        _taskQueue = taskQueue;
    }

    public async Task HandleAsync(CancellationToken cancellationToken)
    {
        await _activityLog.AddAsync(type: "SyncRequested",
            message: $"Sync requested by {_syncNow.RequestedBy}",
            detail: null,
            user: _syncNow.RequestedBy);
        // Arm the Download Queue check so the next consumer pass includes a
        // catch-up request, then enqueue a pass to actually kick it off.
        await _downloadCheck.RequestSyncAsync(_syncNow.RequestedBy);
        // The pass runs on the background queue, so the stream loop does not wait for the
        // download.
        await _taskQueue.QueueBackgroundWorkItemAsync(_downloadCheck.RunAsync);
    }
}
