/*
 * Reacts to platform notifications dispatched through MediatR: only those whose Topic equals the
 * publish topic string are passed to DesktopNotificationService, which shows them as a toast, and
 * every other topic is ignored without logging.
 */
using LanvoTec.DesktopNotification.Services;
using MediatR;
using Microsoft.Extensions.Logging;
using LanvoTec.Messages;

namespace LanvoTec.DesktopNotification.Handlers;

public class LanvoTecMessageHandler : INotificationHandler<LanvoTecNotification>
{
    private readonly ILogger<LanvoTecMessageHandler> _logger;
    private readonly DesktopNotificationService _desktopNotificationService;

    public LanvoTecMessageHandler(ILogger<LanvoTecMessageHandler> logger, DesktopNotificationService desktopNotificationService)
    {
        _logger = logger;
        _desktopNotificationService = desktopNotificationService;
    }

    public async Task Handle(LanvoTecNotification notification, CancellationToken cancellationToken)
    {
        // Exact, case-sensitive comparison, so a topic that differs only in letter case is
        // dropped.
        if (notification.Topic == "LanvoTec.DesktopNotification.Publish")
        {
            _logger.LogInformation("Received publish desktop notification from platform client");
            
            _desktopNotificationService.PublishNotification(notification, cancellationToken);
        }
    }
}
