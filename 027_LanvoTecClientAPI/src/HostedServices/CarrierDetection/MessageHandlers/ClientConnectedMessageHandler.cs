/*
 * Handles a client connecting by sending that user the container's current carrier state over the
 * SignalR hub. This means the client does not have to wait for the next carrier change to learn
 * the state. Clients.User addresses every connection registered under that user identifier.
 */
using LanvoTec.Client.API.Infrastructure.ClientLink;
using LanvoTec.Client.API.Infrastructure.Messages;
using MediatR;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LanvoTec.Client.API.HostedServices.CarrierDetection.MessageHandlers
{
  public class ClientConnectedMessageHandler : INotificationHandler<ClientConnectedMessage>
  {
    private readonly IHubContext<ClientLinkHub, IClientNotification> _hubContext;
    private readonly CarrierDetectionContainer _carrierDetectionContainer;

    public ClientConnectedMessageHandler(CarrierDetectionContainer carrierDetectionContainer, IHubContext<ClientLinkHub, IClientNotification> hubContext)
    {
      _carrierDetectionContainer = carrierDetectionContainer;
      _hubContext = hubContext;
    }
    
    public async Task Handle(ClientConnectedMessage notification, CancellationToken cancellationToken)
    {
      var clientLink = _hubContext.Clients.User(notification.ClientName);
      if (clientLink == null)
      {
        return;
      }

      // ConfiguredProviders is enumerated when the call is serialized, so the client receives the
      // entries present at send time.
      await clientLink.CarrierChanged(_carrierDetectionContainer.ActiveProviderId, _carrierDetectionContainer.ActiveProviderName, _carrierDetectionContainer.ConfiguredProviders);
    }
  }
}
