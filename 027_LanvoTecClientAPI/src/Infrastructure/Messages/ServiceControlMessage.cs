/*
 * Notification asking for an action on the named services; neither property has a default.
 */
using MediatR;

namespace LanvoTec.Client.API.Infrastructure.Messages;

public class ServiceControlMessage : INotification
{
    public IEnumerable<string> ServiceNames  { get; set; }
    public ServiceControlAction Action { get; set; }
}
