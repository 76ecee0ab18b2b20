/*
 * When a client connects to ClientLinkHub, sends the current LiveLink online flag to that user
 * alone, so it learns the state it missed from earlier broadcasts by ConnectionStatusProvider.
 */
using MediatR;
using System.Threading;
using System.Threading.Tasks;
using LanvoTec.Client.API.Infrastructure.ClientLink;
using LanvoTec.Client.API.Infrastructure.Messages;
using Microsoft.AspNetCore.SignalR;

namespace LanvoTec.Client.API.HostedServices.LiveLink.MessageHandlers
{
    public class ClientConnectedMessageHandler : INotificationHandler<ClientConnectedMessage>
    {
        private readonly IHubContext<ClientLinkHub, IClientNotification> _hubContext;
        private readonly IConnectionStatusProvider _connectionStatusProvider;

        public ClientConnectedMessageHandler(IConnectionStatusProvider connectionStatusProvider, IHubContext<ClientLinkHub, IClientNotification> hubContext)
        {
            _connectionStatusProvider = connectionStatusProvider;
            _hubContext = hubContext;
        }

        public async Task Handle(ClientConnectedMessage notification, CancellationToken cancellationToken)
        {
            // Targets the connections of the user named by ClientName.
            var clientNotifier = _hubContext.Clients.User(notification.ClientName);
            if (clientNotifier == null) return;

            // The flag is read at handling time, so it reflects the latest SetOnline or
            // SetOffline.
            await clientNotifier.LiveLinkStatus(_connectionStatusProvider.IsConnected());
        }
    }
}
