/*
 * Turns connection-state events from the client library into create or close commands, choosing by
 * which oneof case is set and by the status of the connection in the cache. Both commands are sent
 * through the mediator, and their boolean results are ignored.
 */
using IxdeTec.Client.LiveConnection;
using IxdeTec.Ship.Application.Cache;
using IxdeTec.Ship.Application.Infrastructure;
using System.Data.Common;
using IxdeTec.Ship.Application.Dtos.Connection;
using Dapper;
using MediatR;
using Microsoft.Extensions.Logging;
using UpdateConnectionState = IxdeTec.Client.LiveConnection.UpdateConnectionState;

namespace IxdeTec.Ship.Application.Domain.LiveConnection.Connection.Commands;

public record UpdateConnectionStateCommand(UpdateConnectionState UpdateConnectionState) : IRequest<bool>;

public class UpdateConnectionStateHandler : BaseHandler, IRequestHandler<UpdateConnectionStateCommand, bool>
{
    private readonly IMediator _mediator;
    private readonly IShipApiCacheProvider _shipApiCacheProvider;
    private readonly ILogger<UpdateConnectionStateHandler> _logger;

    public UpdateConnectionStateHandler(
        DbConnection dbConnection,
        IMediator mediator,
        IShipApiCacheProvider shipApiCacheProvider,
        ILogger<UpdateConnectionStateHandler> logger) : base(dbConnection)
    {
        _mediator = mediator;
        _shipApiCacheProvider = shipApiCacheProvider;
        _logger = logger;
    }

    /// <returns>always true</returns>
    public async Task<bool> Handle(UpdateConnectionStateCommand command, CancellationToken cancellationToken)
    {
        var currentLiveConnection = await _shipApiCacheProvider.GetLiveConnectionAsync();
        switch (command.UpdateConnectionState.DataCase)
        {
            case UpdateConnectionState.DataOneofCase.Established:
                // A new connection is created only when none is cached or the cached one is no
                // longer in progress, which keeps repeated Established events from inserting
                // duplicate rows.
                if (currentLiveConnection == null || currentLiveConnection.Status != ConnectionStatus.ConnectionInProgress)
                {
                    await _mediator.Send(new CreateLiveConnectionCommand(), cancellationToken);
                }
                break;
            case UpdateConnectionState.DataOneofCase.Closed:
                // Close is sent only for a cached connection whose status is not the enum's
                // default value; any other oneof case reaches no branch and does nothing.
                if (currentLiveConnection != null && currentLiveConnection.Status != default)
                {
                    await _mediator.Send(new CloseEstablishedLiveConnectionCommand(), cancellationToken);
                }
                break;
        }
        
        // A create or close command that reports false is not passed on to the caller.
        return true;
    }
}
