/*
 * Handles the carrier-changed notification by pushing the provider id, the provider name and the
 * configured-provider list to every client of ClientLinkHub, through the strongly typed
 * IClientNotification interface. The SignalR send task is returned directly, so a failed send
 * surfaces to the MediatR publisher.
 */
using LanvoTec.Client.API.Infrastructure.ClientLink;
using LanvoTec.Client.API.Infrastructure.Messages;
using MediatR;
using Microsoft.AspNetCore.SignalR;

namespace LanvoTec.Client.API.Infrastructure.MessageHandlers;

public class CarrierChangedNotifyOnSignalR : INotificationHandler<CarrierChangedMessage>
{
    private readonly IHubContext<ClientLinkHub, IClientNotification> _hubContext;
    private readonly ILogger<CarrierChangedNotifyOnSignalR> _logger;

    public CarrierChangedNotifyOnSignalR(IHubContext<ClientLinkHub, IClientNotification> hubContext,
        ILogger<CarrierChangedNotifyOnSignalR> logger)
    {
        _logger = logger;
        _hubContext = hubContext;
    }

    public Task Handle(CarrierChangedMessage notification, CancellationToken cancellationToken)
    {
        _logger.LogDebug("Handling carrier changed message; Sending notification to all connected clients.");

        // Clients.All reaches every connection regardless of user, unlike the user-filtered path
        // in ClientLiveLinkNotificationPublisher.
        return _hubContext.Clients.All.CarrierChanged(notification.ProviderId, notification.ProviderName, notification.ConfiguredProviders);
    }
}
