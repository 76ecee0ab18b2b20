using System.Threading;
using System.Threading.Tasks;
using IxdeTec.Transmission.Client.Services.Background.Queues;
using IxdeTec.Transmission.Client.Services.MemoryCache.TransmissionProtocol;
using IxdeTec.Transmission.Client.Services.Transmission.Download;
using LanvoTec.Messages;
using MediatR;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Transmission.Client.Services.LiveConnection.Link;

// Queues a single Download Queue check when the live link is (re)established
// and the new transmission protocol is in use, to catch up on anything
// published while the connection was down.
public class LiveLinkStatusCatchUpHandler : INotificationHandler<LanvoTecLiveLinkStatus>
{
    private readonly IBackgroundTaskQueue _taskQueue;
    private readonly ITransmissionProtocolCache _transmissionProtocolCache;
    private readonly DownloadCheck _downloadCheck;

    public LiveLinkStatusCatchUpHandler(
        IBackgroundTaskQueue taskQueue,
        ITransmissionProtocolCache transmissionProtocolCache,
        DownloadCheck downloadCheck)
    {
        _taskQueue = taskQueue;
        _transmissionProtocolCache = transmissionProtocolCache;
        _downloadCheck = downloadCheck;
    }

    public Task Handle(LanvoTecLiveLinkStatus notification, CancellationToken cancellationToken)
    {
        // When the link goes down, or the old protocol is in use, no check is queued.
        if (!notification.Connected || !_transmissionProtocolCache.UsesNewTransmissionProtocol())
            return Task.CompletedTask;

        return _taskQueue.QueueBackgroundWorkItemAsync(_downloadCheck.RunAsync).AsTask();
    }
}
