/*
 * Runs the client side of the bidirectional live connection. It opens the call, sends an
 * initiation request, shares the request stream through the writer wrapper and reports status. It
 * then handles each server reply in its own dependency-injection scope until the stream ends or is
 * cancelled. The wrapper is released on every exit path, and exceptions are logged and rethrown to
 * the caller.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using static IxdeTec.Client.LiveConnection.LiveConnection;
using IxdeTec.Client.LiveConnection;
using IxdeTec.Transmission.Client.Services.Icm;
using global::Client.Common.Grpc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Transmission.Client.Services.LiveConnection.ShipApi;

public class ShipApiLiveConnectionService : IShipApiLiveConnectionService
{
	private readonly LiveConnectionClient _client;
	private readonly IClientStreamWriterWrapper<ClientRequest> _clientStreamWriterWrapper;
	private readonly IServiceProvider _serviceProvider;
	private readonly IcmStatusReporter _icmStatus;
	private readonly ILogger<ShipApiLiveConnectionService> _logger;

	public ShipApiLiveConnectionService(LiveConnectionClient client, IClientStreamWriterWrapper<ClientRequest> clientStreamWriterWrapper, IServiceProvider serviceProvider,
		IcmStatusReporter icmStatus,
		ILogger<ShipApiLiveConnectionService> logger)
    {
	    _icmStatus = icmStatus;
		_client = client;
        _clientStreamWriterWrapper = clientStreamWriterWrapper;
        _serviceProvider = serviceProvider;
		_logger = logger;
	}
	
	public async Task OpenConnection(CancellationToken cancellationToken)
	{
		_logger.LogInformation("[{ClassName}] Opening LiveConnection with IxdeTec ShipApi...", nameof(ShipApiLiveConnectionService));
		// The using declaration disposes the call when the method exits, after the finally block
		// has already released the wrapper.
		using var call = _client.Open(null, null, cancellationToken);
		await call.RequestStream.WriteAsync(new ClientRequest { InitiateConnection = new InitiateConnectionRequest() }, cancellationToken);
        _clientStreamWriterWrapper.Set(call.RequestStream, cancellationToken);
		try
		{
			await _icmStatus.SendAsync();
			while (await call.ResponseStream.MoveNext(cancellationToken))
			{
				var serverReply = call.ResponseStream.Current;
				// A fresh scope per reply gives each handler its own scoped dependencies and
				// disposes them once that reply has been handled; replies are processed one at a
				// time in arrival order.
				using var scope = _serviceProvider.CreateScope();
				var handler = scope.ServiceProvider.GetRequiredService<ILiveConnectionHandlerFactory>();
				await handler.CreateFrom(serverReply).HandleAsync(cancellationToken);
			}
		}
		catch (Exception e)
		{
			_logger.LogError("[{ClassName}] Exception thrown: {Exception}", nameof(ShipApiLiveConnectionService), e);
			throw;
		}
		finally
		{
			_clientStreamWriterWrapper.Release();
		}
    }
}
