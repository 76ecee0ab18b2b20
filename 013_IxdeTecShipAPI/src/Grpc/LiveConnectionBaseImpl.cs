/*
 * Runs a long-lived bidirectional gRPC stream with a client. The loop reads each client message
 * and dispatches it by its oneof case until the client ends the stream, the call is cancelled or
 * the host begins stopping. An InitiateConnection message must come first: it marks the connection
 * open, hands the response writer to the writer provider, records the client with the ICM status
 * tracker and tells the client which transmission protocol is in use. Upload confirmations and
 * connection or transmission state updates require an open connection and the new protocol. ICM
 * activity pages and connection test results go to the ICM client by request id, and ICM status
 * messages go to the tracker.
 */
using IxdeTec.Client.LiveConnection;
using IxdeTec.Ship.API.Grpc.ResponseStreamWriters;
using IxdeTec.Ship.API.Services.Icm;
using IxdeTec.Ship.Application.Domain.LiveConnection.Connection.Commands;
using IxdeTec.Ship.Application.Domain.LiveConnection.Transmission.Commands;
using IxdeTec.Ship.Application.Domain.Mail.TransmissionProtocol.Queries;
using Grpc.Core;
using MediatR;

namespace IxdeTec.Ship.API.Grpc;

public class LiveConnectionBaseImpl : LiveConnection.LiveConnectionBase
{
    /// <summary>
    /// Set by InitiateConnection and cleared in the finally block; a second InitiateConnection
    /// while it is set fails with FailedPrecondition, and the state-changing messages fail while it
    /// is clear.
    /// </summary>
    private bool _connectionOpen;

    private readonly IMediator _mediator;
    private readonly IServerStreamWriterProvider<ServerReply> _serverStreamWriterProvider;
    private readonly ILogger<LiveConnectionBaseImpl> _logger;
    private readonly IHostApplicationLifetime _applicationLifetime;
    private readonly IIcmStatusTracker _icmStatusTracker;
    private readonly IcmClient _icmClient;

    public LiveConnectionBaseImpl(
        IMediator mediator,
        IServerStreamWriterProvider<ServerReply> serverStreamWriterProvider,
        ILogger<LiveConnectionBaseImpl> logger,
        IHostApplicationLifetime applicationLifetime,
        IIcmStatusTracker icmStatusTracker,
        IcmClient icmClient)
    {
        _connectionOpen = false;

        _mediator = mediator;
        _serverStreamWriterProvider = serverStreamWriterProvider;
        _logger = logger;
        _applicationLifetime = applicationLifetime;
        _icmStatusTracker = icmStatusTracker;
        _icmClient = icmClient;
    }

    public override async Task Open(IAsyncStreamReader<ClientRequest> requestStream,
                                    IServerStreamWriter<ServerReply> responseStream,
                                    ServerCallContext context)
    {
        // Linking the call's token with ApplicationStopping makes MoveNext and every awaited send
        // end when either the client cancels or the host shuts down; disposing the source at
        // method exit removes the link.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken, _applicationLifetime.ApplicationStopping);
        var cancellationToken = cts.Token;
        // Every reply in this method goes through this wrapper, the same instance later given to
        // the provider, rather than through responseStream directly.
        var writer = new SerializedServerStreamWriter<ServerReply>(responseStream);

        // Zero means the client was never registered with the tracker, which lets the finally
        // block skip reporting a disconnect.
        long icmConnectionToken = 0;

        try
        {
            while (await requestStream.MoveNext(cancellationToken))
            {
                // Every incoming message counts as client activity, whatever its case, and is
                // recorded before any of the checks below can throw.
                _icmStatusTracker.RecordClientMessage();

                if (requestStream.Current.DataCase == ClientRequest.DataOneofCase.InitiateConnection)
                {
                    if (_connectionOpen)
                    {
                        throw new RpcException(new Status(StatusCode.FailedPrecondition, "Connection already initialized"));
                    }

                    _connectionOpen = true;

                    // The provider receives the linked token, so code that uses the writer later
                    // can observe cancellation when this call or the host stops.
                    _serverStreamWriterProvider.Set(writer, cancellationToken);
                    icmConnectionToken = _icmStatusTracker.ClientConnected();
                    _logger.LogInformation("[{ClassName}] LiveConnection initiated.", nameof(LiveConnectionBaseImpl));
                    var usesNewTransmissionProtocol = await UsesNewTransmissionProtocol(cancellationToken);

                    // The protocol info is written before CreateLiveConnectionCommand is sent, so
                    // the client has already received it even if the command then fails.
                    await writer.WriteAsync(new ServerReply
                    {
                        TransmissionProtocolInfo = new TransmissionProtocolInfo
                        {
                            IsNewTransmissionProtocolInUse = usesNewTransmissionProtocol
                        }
                    }, cancellationToken);

                    if (usesNewTransmissionProtocol)
                    {
                        await _mediator.Send(new CreateLiveConnectionCommand(), cancellationToken);
                    }
                }

                if (requestStream.Current.DataCase == ClientRequest.DataOneofCase.ConfirmUpload)
                {
                    if (!_connectionOpen)
                    {
                        throw new RpcException(new Status(StatusCode.FailedPrecondition, "Connection closed"));
                    }
                    // The protocol query is sent again for each message instead of being cached,
                    // so a change in its result takes effect on the next message.
                    var usesNewTransmissionProtocol = await UsesNewTransmissionProtocol(cancellationToken);
                    if (!usesNewTransmissionProtocol)
                    {
                        throw new RpcException(new Status(StatusCode.FailedPrecondition, "Ship does not use new transmission protocol"));
                    }
                    var fileId = requestStream.Current.ConfirmUpload.FileId;
                    // The reply echoes the FileId with the command's outcome, so a failed
                    // confirmation is reported to the client rather than thrown; only a success
                    // tells the tracker that the outbox changed.
                    var succeeded = await _mediator.Send(new ConfirmUploadedMailCommand(fileId), cancellationToken);
                    if (succeeded)
                    {
                        _icmStatusTracker.OutboxChanged();
                    }
                    await writer.WriteAsync(new ServerReply
                    {
                        ConfirmStatusUpdate = new ConfirmStatusUpdate
                        {
                            FileId = fileId,
                            Succeeded = succeeded
                        }
                    }, cancellationToken);
                }

                if (requestStream.Current.DataCase == ClientRequest.DataOneofCase.UpdateConnectionState)
                {
                    if (!_connectionOpen)
                    {
                        throw new RpcException(new Status(StatusCode.FailedPrecondition, "Connection closed"));
                    }
                    var usesNewTransmissionProtocol = await UsesNewTransmissionProtocol(cancellationToken);
                    if (!usesNewTransmissionProtocol)
                    {
                        throw new RpcException(new Status(StatusCode.FailedPrecondition, "Ship does not use new transmission protocol"));
                    }
                    await _mediator.Send(new UpdateConnectionStateCommand(
                            requestStream.Current.UpdateConnectionState),
                        cancellationToken);
                }

                if (requestStream.Current.DataCase == ClientRequest.DataOneofCase.UpdateTransmissionState)
                {
                    if (!_connectionOpen)
                    {
                        throw new RpcException(new Status(StatusCode.FailedPrecondition, "Connection closed"));
                    }
                    var usesNewTransmissionProtocol = await UsesNewTransmissionProtocol(cancellationToken);
                    if (!usesNewTransmissionProtocol)
                    {
                        throw new RpcException(new Status(StatusCode.FailedPrecondition, "Ship does not use new transmission protocol"));
                    }
                    await _mediator.Send(new UpdateTransmissionStateCommand(
                        requestStream.Current.UpdateTransmissionState),
                        cancellationToken);
                }

                // These cases are checked after the blocks above; because a message has exactly
                // one data case, at most one branch of the loop body handles it, and any other
                // case is ignored.
                var request = requestStream.Current;
                if (request.DataCase == ClientRequest.DataOneofCase.IcmActivityPage)
                {
                    // Replies are matched to pending ICM requests by RequestId, and the whole
                    // ClientRequest is passed along with it.
                    _icmClient.Replied(request.IcmActivityPage.RequestId, request);
                }
                else if (request.DataCase == ClientRequest.DataOneofCase.ConnectionTestResult)
                {
                    _icmClient.Replied(request.ConnectionTestResult.RequestId, request);
                }
                else if (request.DataCase == ClientRequest.DataOneofCase.IcmStatus)
                {
                    _icmStatusTracker.ClientStatusChanged(request.IcmStatus);
                }
            }
        }
        catch (Exception ex)
        {
            // Only the exception message is logged; the rethrow keeps the original exception,
            // including any RpcException raised above, as what the caller receives.
            _logger.LogError("[{ClassName}] Exception thrown: {ExceptionMessage}", nameof(LiveConnectionBaseImpl), ex.Message);
            throw;
        }
        finally
        {
            // Runs on normal end, cancellation and errors alike, so a later InitiateConnection on
            // this instance is not refused and this stream's writer is released from the provider.
            _connectionOpen = false;
            _serverStreamWriterProvider.Release(writer);
            // No disconnect is reported if the client never initiated the connection, or if the
            // host is stopping.
            if (icmConnectionToken != 0 && !_applicationLifetime.ApplicationStopping.IsCancellationRequested)
            {
                _icmStatusTracker.ClientDisconnected(icmConnectionToken);
            }
        }
    }

    /// <summary>
    /// Sends the protocol query every time it is called; the result is never stored.
    /// </summary>
    private Task<bool> UsesNewTransmissionProtocol(CancellationToken cancellationToken)
    {
        return _mediator.Send(new UsesNewTransmissionProtocolQuery(), cancellationToken);
    }
}
