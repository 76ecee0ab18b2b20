/*
 * Receives LanvoTec notifications through MediatR and, for the query topic only, resolves a remote
 * command handler from a fresh scope and hands it the notification typed as HandleRemoteQuery.
 */
using IxdeTec.Ship.API.Services.RemoteCommand;
using IxdeTec.Ship.Application.Domain.RemoteCommand.Queries;
using LanvoTec.Messages;
using MediatR;

namespace IxdeTec.Ship.API.Background;

/// <summary>
/// Handles every LanvoTec notification but acts only on the remote query topic; all others
/// are ignored.
/// </summary>
public class RemoteCommandNotification : INotificationHandler<LanvoTecNotification>
{
	private ILogger<RemoteCommandNotification> _logger;
	private IServiceProvider _serviceProvider;
	private const string remoteCommandNotificationTopicPrefix = "IxdeTec.Ship.RemoteCommand";
	public RemoteCommandNotification(ILogger<RemoteCommandNotification> logger, IServiceProvider serviceProvider)
	{
		_logger = logger;
		_serviceProvider = serviceProvider;
	}
	public async Task Handle(LanvoTecNotification notification, CancellationToken cancellationToken)
	{
		try
		{
			// Exact, case-sensitive match on "IxdeTec.Ship.RemoteCommand.Query"; any other suffix
			// under the same prefix falls through with no log.
			if (notification.Topic == $"{remoteCommandNotificationTopicPrefix}.Query")
			{
				_logger.LogInformation("[{Service}] Received remote command notification from LanvoTec", nameof(RemoteCommandNotification));

				// The scope lives until the handler's await finishes, so its scoped services stay
				// alive for the whole call.
				using var scope = _serviceProvider.CreateScope();
				IRemoteCommandNotificationHandler remoteCommandNotificationHandler = scope.ServiceProvider.GetRequiredService<IRemoteCommandNotificationHandler>();
				await remoteCommandNotificationHandler.Handle<HandleRemoteQuery>(notification, cancellationToken);
			}
		}
		catch (Exception e)
		{
			// Exceptions are logged and not rethrown, so Handle always completes normally.
			_logger.LogError(e, "[{Service}] Error when handling remote command configuration: {Message}", nameof(RemoteCommandNotification), e.Message);
		}
	}
}
