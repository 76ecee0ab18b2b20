/*
 * Answers a server request for activity data by reading one page from the activity store, using
 * the request as the query, and writing it back over the client stream as an IcmActivityPage
 * request.
 */
using System.Threading;
using System.Threading.Tasks;
using IxdeTec.Client.LiveConnection;
using IxdeTec.Transmission.Client.Db.IcmActivity;
using global::Client.Common.Grpc;

namespace IxdeTec.Transmission.Client.Services.LiveConnection.ShipApi.Handlers;

public class GetIcmActivityLiveConnectionHandler : IShipApiLiveConnectionHandler
{
	private readonly GetIcmActivity _get;
	private readonly IcmActivityStore _store;
	private readonly IClientStreamWriterWrapper<ClientRequest> _writer;

	public GetIcmActivityLiveConnectionHandler(
		GetIcmActivity get,
		IcmActivityStore store,
		IClientStreamWriterWrapper<ClientRequest> writer)
	{
		_get = get;
		_store = store;
		_writer = writer;
	}

	public async Task HandleAsync(CancellationToken cancellationToken)
	{
		var page = await _store.GetAsync(_get, cancellationToken);
		// The same cancellation token covers both the store read and the stream write.
		await _writer.WriteAsync(new ClientRequest { IcmActivityPage = page }, cancellationToken);
	}
}
