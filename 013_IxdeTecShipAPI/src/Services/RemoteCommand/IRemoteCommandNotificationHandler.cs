using IxdeTec.Ship.Application.Domain.RemoteCommand;
using LanvoTec.Messages;

namespace IxdeTec.Ship.API.Services.RemoteCommand;

/// <summary>
/// Handles a remote command notification for a <see cref="HandleRemoteCommandBase"/> command type.
/// </summary>
public interface IRemoteCommandNotificationHandler
{
    /// <summary>Handles a command notification for command type <typeparamref name="T"/>.</summary>
    Task Handle<T>(LanvoTecNotification commandNotification, CancellationToken cancellationToken)
        where T : HandleRemoteCommandBase;
}
