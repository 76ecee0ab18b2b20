/*
 * Handler that does nothing and completes at once, for server messages needing no client action.
 */
using System.Threading;
using System.Threading.Tasks;

namespace IxdeTec.Transmission.Client.Services.LiveConnection.ShipApi.Handlers;

public class NothingToDoShipApiLiveConnectionHandler : IShipApiLiveConnectionHandler
{
	public Task HandleAsync(CancellationToken cancellationToken)
	{
		return Task.CompletedTask;
	}
}
