/*
 * Forwards every live-link notification, whatever its topic, to SignalR clients of ClientLinkHub.
 * With no service names it sends to all connections; otherwise it sends only to connections whose
 * user identifier matches one of the names. It handles the same message type as
 * CarrierDetectionConfigurationMessagePublisher, so both run on each publish.
 */
using LanvoTec.Client.API.Infrastructure.ClientLink;
using LanvoTec.Client.API.Infrastructure.Messages;
using MediatR;
using Microsoft.AspNetCore.SignalR;

namespace LanvoTec.Client.API.Infrastructure.MessageHandlers;

public class ClientLiveLinkNotificationPublisher : INotificationHandler<LiveLinkNotificationMessage>
{
    private readonly IHubContext<ClientLinkHub, IClientNotification> _hubContext;
    private readonly ILogger<ClientLiveLinkNotificationPublisher> _logger;

    public ClientLiveLinkNotificationPublisher(IHubContext<ClientLinkHub, IClientNotification> hubContext,
        ILogger<ClientLiveLinkNotificationPublisher> logger)
    {
        _hubContext = hubContext;
        _logger = logger;
    }

    public Task Handle(LiveLinkNotificationMessage notification, CancellationToken cancellationToken)
    {
        try
        {
            // A null or empty ServiceNames means broadcast.
            if (notification.ServiceNames == null || !notification.ServiceNames.Any())
                return _hubContext.Clients.All.NotifyClient(notification.Topic, notification.Message);

            // Clients.Users matches on the hub's user identifier. Names that match no connection
            // receive nothing.
            return _hubContext.Clients.Users(notification.ServiceNames).NotifyClient(notification.Topic,
                notification.Message);
        }
        catch (Exception _)
        {
            _logger.LogWarning("Could not send message {message} with topic {topic} and message to services {services}",
                notification.Topic, notification.Message, string.Join(", ", notification.ServiceNames));

            return Task.CompletedTask;
        }
    }
}
