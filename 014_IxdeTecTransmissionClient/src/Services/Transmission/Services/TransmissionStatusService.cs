/*
 * Turns upload, download and connection lifecycle events into LiveConnection ClientRequest
 * messages and writes each one to a client request stream through a writer wrapper. Each public
 * method picks a oneof case and passes it to one of three private static builders. The builder
 * returns a fully nested request with an empty payload message for that case, and the public
 * method awaits the write with the caller's cancellation token. Only Started/Completed and
 * Established/Closed are handled; any other case makes a builder throw NotImplementedException,
 * though the public methods pass only handled cases.
 */
using IxdeTec.Client.LiveConnection;
using Client.Common.Grpc;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Transmission.Client.Services.Transmission.Services;

/// <summary>
/// Maps high-level transmission/connection lifecycle events onto typed
/// LiveConnection messages, written to the client request stream
/// (<c>UpdateTransmissionState</c> / <c>UpdateConnectionState</c>).
/// </summary>
public class TransmissionStatusService : ITransmissionStatusService
{

    /// <summary>
    /// Assigned once in the constructor and used for every write, so all six methods send on the
    /// same stream.
    /// </summary>
    private IClientStreamWriterWrapper<IxdeTec.Client.LiveConnection.ClientRequest> _clientStreamWriterWrapper;
    private readonly ILogger<ITransmissionStatusService> _logger;

    public TransmissionStatusService(IClientStreamWriterWrapper<IxdeTec.Client.LiveConnection.ClientRequest> clientStreamWriterWrapper, ILogger<ITransmissionStatusService> logger)
    {
        _clientStreamWriterWrapper = clientStreamWriterWrapper;
        _logger = logger;
    }

    /// <summary>
    /// Produces a request whose UpdateTransmissionState.Upload carries Started.
    /// </summary>
    public async Task UploadTransmissionStarted(CancellationToken cancellationToken = default)
    {
        // No try/catch here, so any exception from the wrapper's write propagates to the caller.
        await _clientStreamWriterWrapper.WriteAsync(
            UpdateUploadTransmissionStateRequest(TransmissionState.DataOneofCase.Started), cancellationToken);
    }

    public async Task UploadTransmissionCompleted(CancellationToken cancellationToken = default)
    {
        await _clientStreamWriterWrapper.WriteAsync(
            UpdateUploadTransmissionStateRequest(TransmissionState.DataOneofCase.Completed), cancellationToken);
    }

    /// <summary>
    /// Same as the upload variant, but the state is placed on the Download field.
    /// </summary>
    public async Task DownloadTransmissionStarted(CancellationToken cancellationToken = default)
    {
        await _clientStreamWriterWrapper.WriteAsync(
            UpdateDownloadTransmissionStateRequest(TransmissionState.DataOneofCase.Started), cancellationToken);
    }

    public async Task DownloadTransmissionCompleted(CancellationToken cancellationToken = default)
    {
        await _clientStreamWriterWrapper.WriteAsync(
            UpdateDownloadTransmissionStateRequest(TransmissionState.DataOneofCase.Completed), cancellationToken);
    }

    /// <summary>
    /// Connection events use UpdateConnectionState rather than UpdateTransmissionState, so they
    /// travel as a separate request type on the same stream.
    /// </summary>
    public async Task ConnectionEstablished(CancellationToken cancellationToken = default)
    {
        await _clientStreamWriterWrapper.WriteAsync(
            UpdateConnectionStateRequest(UpdateConnectionState.DataOneofCase.Established), cancellationToken);
    }

    public async Task ConnectionClosed(CancellationToken cancellationToken = default)
    {
        await _clientStreamWriterWrapper.WriteAsync(
            UpdateConnectionStateRequest(UpdateConnectionState.DataOneofCase.Closed), cancellationToken);
    }

    /// <summary>
    /// Setting a protobuf oneof member selects that case. For example, Completed yields Upload with
    /// DataCase Completed and an empty TransmissionCompleted payload, and the Download field is
    /// left unset.
    /// </summary>
    private static IxdeTec.Client.LiveConnection.ClientRequest UpdateUploadTransmissionStateRequest(TransmissionState.DataOneofCase state)
    {
        return state switch
        {
            TransmissionState.DataOneofCase.Started => new IxdeTec.Client.LiveConnection.ClientRequest { UpdateTransmissionState = new UpdateTransmissionState { Upload = new TransmissionState { Started = new TransmissionStarted() } } },
            TransmissionState.DataOneofCase.Completed => new IxdeTec.Client.LiveConnection.ClientRequest { UpdateTransmissionState = new UpdateTransmissionState { Upload = new TransmissionState { Completed = new TransmissionCompleted() } } },
            _ => throw new NotImplementedException()
        };
    }

    /// <summary>
    /// Mirrors the upload builder. Each request sets only the Download field, so one message
    /// reports the state of one direction.
    /// </summary>
    private static IxdeTec.Client.LiveConnection.ClientRequest UpdateDownloadTransmissionStateRequest(TransmissionState.DataOneofCase state)
    {
        return state switch
        {
            TransmissionState.DataOneofCase.Started => new IxdeTec.Client.LiveConnection.ClientRequest { UpdateTransmissionState = new UpdateTransmissionState { Download = new TransmissionState { Started = new TransmissionStarted() } } },
            TransmissionState.DataOneofCase.Completed => new IxdeTec.Client.LiveConnection.ClientRequest { UpdateTransmissionState = new UpdateTransmissionState { Download = new TransmissionState { Completed = new TransmissionCompleted() } } },
            _ => throw new NotImplementedException()
        };
    }

    /// <summary>
    /// Maps Established or Closed to an empty payload message of the matching type. Any other case,
    /// such as the default none case, reaches the discard arm and throws.
    /// </summary>
    private static IxdeTec.Client.LiveConnection.ClientRequest UpdateConnectionStateRequest(UpdateConnectionState.DataOneofCase state) => state switch
    {
        UpdateConnectionState.DataOneofCase.Established => new IxdeTec.Client.LiveConnection.ClientRequest { UpdateConnectionState = new UpdateConnectionState { Established = new ConnectionEstablished() } },
        UpdateConnectionState.DataOneofCase.Closed => new IxdeTec.Client.LiveConnection.ClientRequest { UpdateConnectionState = new UpdateConnectionState { Closed = new ConnectionClosed() } },
        _ => throw new NotImplementedException()
    };

}
