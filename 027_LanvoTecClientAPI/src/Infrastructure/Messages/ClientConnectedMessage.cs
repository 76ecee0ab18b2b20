/*
 * Notification carrying the name of a client that connected.
 */
using MediatR;

namespace LanvoTec.Client.API.Infrastructure.Messages;

public class ClientConnectedMessage : INotification
{
    public ClientConnectedMessage(string clientName)
    {
        ClientName = clientName;
    }

    public string ClientName { get; }
}
