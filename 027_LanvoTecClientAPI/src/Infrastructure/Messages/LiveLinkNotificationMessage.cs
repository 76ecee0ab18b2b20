/*
 * Live-link notification with a topic, the message text and optional target service names. A null
 * or empty ServiceNames is sent to all clients.
 */
using MediatR;

namespace LanvoTec.Client.API.Infrastructure.Messages;

public class LiveLinkNotificationMessage : INotification
{
    public LiveLinkNotificationMessage(string topic, string message, string[] serviceNames)
    {
        ServiceNames = serviceNames;
        Message = message;
        Topic = topic;
    }

    public string Topic { get; }
    public string Message { get; }
    public string[] ServiceNames { get; set; }
}
