/*
 * Reacts to published notifications by logging each topic and, only for the available-mails topic,
 * queuing the download check's RunAsync on the background task queue; every other topic completes
 * at once.
 */
using System.Threading;
using System.Threading.Tasks;
using IxdeTec.Transmission.Client.Services.Background.Queues;
using IxdeTec.Transmission.Client.Services.Transmission.Download;
using LanvoTec.Messages;
using MediatR;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Transmission.Client.Services.LiveConnection.Link;

public class LanvoTecMessageHandler : INotificationHandler<LanvoTecNotification>
{
    private readonly ILogger<LanvoTecMessageHandler> _logger;
    private readonly IBackgroundTaskQueue _taskQueue;
    private readonly DownloadCheck _downloadCheck;

    public LanvoTecMessageHandler(ILogger<LanvoTecMessageHandler> logger, IBackgroundTaskQueue taskQueue, DownloadCheck downloadCheck)
    {
        _logger = logger;
        _taskQueue = taskQueue;
        _downloadCheck = downloadCheck;
    }

    public Task Handle(LanvoTecNotification notification, CancellationToken cancellationToken)
    {
        // The null-conditional accesses let a null notification be logged with a null topic and
        // then fall through to the completed task instead of throwing.
        _logger.LogInformation("[{LanvoTecMessageHandler}] received notification with topic: {Topic}.", nameof(LanvoTecMessageHandler), notification?.Topic);
        if(notification?.Topic == "Transmission.Client.AvailableMails")
        {
            return _taskQueue.QueueBackgroundWorkItemAsync(_downloadCheck.RunAsync).AsTask();
        }
        return Task.CompletedTask;
    }
}
