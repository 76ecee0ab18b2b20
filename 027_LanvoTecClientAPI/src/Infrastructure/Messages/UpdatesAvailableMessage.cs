/*
 * Notification with no payload; its type alone signals that updates are available.
 */
using MediatR;

namespace LanvoTec.Client.API.Infrastructure.Messages;

public class UpdatesAvailableMessage : INotification
{
}
