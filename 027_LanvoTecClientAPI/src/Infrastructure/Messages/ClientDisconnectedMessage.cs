/*
 * Notification carrying the name of a client that disconnected.
 */
using MediatR;

namespace LanvoTec.Client.API.Infrastructure.Messages;

public class ClientDisconnectedMessage : INotification
{
    public ClientDisconnectedMessage(string clientName)
    {
        ClientName = clientName;
    }

    public string ClientName { get; }
}
