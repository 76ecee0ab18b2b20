/*
 * Forwards every live-link notification, whatever its topic, to
 * ILiveLinkNotificationService.Notify with its topic and message and completes synchronously; it
 * runs alongside topic-specific handlers such as InstallationChangedHandler for the same message
 * type.
 */
using LanvoTec.Client.API.Infrastructure.Messages;
using LanvoTec.Client.API.Services.Base;
using MediatR;
using Microsoft.Extensions.Logging;


namespace LanvoTec.Client.API.Infrastructure.MessageHandlers;

public class LiveLinkConfigurationPublisher : INotificationHandler<LiveLinkNotificationMessage>
{
    private readonly ILiveLinkNotificationService _liveLinkNotificationService;

    public LiveLinkConfigurationPublisher(ILiveLinkNotificationService liveLinkNotificationService)
    {
        _liveLinkNotificationService = liveLinkNotificationService;
    }

    public Task Handle(LiveLinkNotificationMessage notification, CancellationToken cancellationToken)
    {
        _liveLinkNotificationService.Notify(notification.Topic, notification.Message);
        return Task.CompletedTask;
    }
}
