/*
 * Keeps the LiveLink online flag and broadcasts every change to all clients of ClientLinkHub
 * through LiveLinkStatus; Connection sets it, and IsConnected lets clients that connect later read
 * it.
 */
using System.Threading.Tasks;
using LanvoTec.Client.API.Infrastructure.ClientLink;
using Microsoft.AspNetCore.SignalR;

namespace LanvoTec.Client.API.HostedServices.LiveLink
{
    public class ConnectionStatusProvider : IConnectionStatusProvider
    {
        private bool _isConnected = false;
        private readonly IHubContext<ClientLinkHub, IClientNotification> _hubContext;

        public ConnectionStatusProvider(IHubContext<ClientLinkHub, IClientNotification> hubContext)
        {
            _hubContext = hubContext;
        }

        public async Task SetOnline()
        {
            await ChangeConnected(true);
        }

        public async Task SetOffline()
        {
            await ChangeConnected(false);
        }

        public bool IsConnected()
        {
            return _isConnected;
        }

        private Task ChangeConnected(bool status)
        {
            // The flag is stored before the broadcast, so a client connecting meanwhile already
            // reads the new value.
            _isConnected = status;
            return _hubContext.Clients.All.LiveLinkStatus(status);
        }
    }
}
