/*
 * Starts a network check tagged with the request id from the server's connection-test message and
 * returns a completed task at once, without waiting for any result, so the receive loop moves
 * straight on to the next message.
 */
using System.Threading;
using System.Threading.Tasks;
using IxdeTec.Client.LiveConnection;
using IxdeTec.Transmission.Client.Services.Icm;

namespace IxdeTec.Transmission.Client.Services.LiveConnection.ShipApi.Handlers;

public class RunConnectionTestLiveConnectionHandler : IShipApiLiveConnectionHandler
{
	private RunConnectionTest _runConnectionTest;
	private readonly NetworkCheck _networkCheck;

	public RunConnectionTestLiveConnectionHandler(RunConnectionTest runConnectionTest, NetworkCheck networkCheck)
	{
		_runConnectionTest = runConnectionTest;
		_networkCheck = networkCheck;
	}
	
	public Task HandleAsync(CancellationToken cancellationToken)
	{
		_networkCheck.Start(_runConnectionTest.RequestId);
		return Task.CompletedTask;
	}
}
