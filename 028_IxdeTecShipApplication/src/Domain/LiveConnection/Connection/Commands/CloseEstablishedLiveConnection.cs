/*
 * Closes the live connection held in the cache by writing end times to its connection row and to
 * whichever of its upload and download transmission rows are still open, then stores the changed
 * object back in the cache. All three updates share one end time taken at the start of the call.
 * An empty cache counts as success, because there is nothing to close. Any exception is logged as
 * a warning and turned into a false result instead of being thrown, and in that case the cache
 * write is skipped.
 */
using System.Data.Common;
using IxdeTec.Ship.Application.Cache;
using IxdeTec.Ship.Application.Dtos.Connection;
using IxdeTec.Ship.Application.Infrastructure;
using IxdeTec.Ship.Application.Dtos.LiveConnection;
using Dapper;
using MediatR;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Ship.Application.Domain.LiveConnection.Connection.Commands;

public record CloseEstablishedLiveConnectionCommand : IRequest<bool>;

public class CloseEstablishedLiveConnectionHandler : BaseHandler, IRequestHandler<CloseEstablishedLiveConnectionCommand, bool>
{
    private readonly IMediator _mediator;
    private readonly IShipApiCacheProvider _shipApiCacheProvider;
    private readonly ILogger<CloseEstablishedLiveConnectionHandler> _logger;

    public CloseEstablishedLiveConnectionHandler(
        DbConnection dbConnection,
        IMediator mediator,
        IShipApiCacheProvider shipApiCacheProvider,
        ILogger<CloseEstablishedLiveConnectionHandler> logger) : base(dbConnection)
    {
        _mediator = mediator;
        _shipApiCacheProvider = shipApiCacheProvider;
        _logger = logger;
    }

    public async Task<bool> Handle(CloseEstablishedLiveConnectionCommand command, CancellationToken cancellationToken)
    {
        try
        {
            // Taken once, before any update, so the connection and both transmissions are closed
            // with the same timestamp.
            var endTime = DateTime.UtcNow;
            var liveConnection = await _shipApiCacheProvider.GetLiveConnectionAsync();
            if (liveConnection == null)
            {
                return true;
            }
            
            _logger.LogInformation("[{ClassName}] Closing connection id: {ConnectionId}.", nameof(CloseEstablishedLiveConnectionHandler), liveConnection.Id);
            
            await CloseConnectionIfInProgress(liveConnection, endTime);
            await CloseTransmissionIfInProgress(liveConnection.UploadTransmission, endTime);
            await CloseTransmissionIfInProgress(liveConnection.DownloadTransmission, endTime);
            
            // Runs only after every update has succeeded, so the cache is rewritten with the
            // closed status and end times only when the database writes went through.
            _shipApiCacheProvider.SetLiveConnection(liveConnection);

            return true;
        }
        catch (Exception e)
        {
            _logger.LogWarning("[{ClassName}] Error during performing operation on database, Message: {ExceptionMessage}", nameof(CloseEstablishedLiveConnectionHandler), e.Message);
            return false;
        }
    }

    private async Task CloseConnectionIfInProgress(LiveConnectionDto liveConnection, DateTime endTime)
    {
        const string sql = """
              UPDATE DV_CONNECTION dc
              SET
                dc.CON_ENDTIME = :EndTime
              WHERE dc.CON_CONNECTIONID = :Id
            """;

        // A connection that is already closed is only logged; its end time and row are left
        // untouched.
        if (liveConnection.Status != ConnectionStatus.ConnectionInProgress)
        {
            _logger.LogInformation("[{ClassName}] Connection id: {ConnectionId} is already closed.", nameof(CloseEstablishedLiveConnectionHandler), liveConnection.Id);
            return;
        }

        // The DTO is changed before the UPDATE runs, so if the statement throws, this object
        // already shows the new values even though the row was not written.
        liveConnection.EndTime = endTime;
        // Closing sets the status to LogonOK rather than keeping ConnectionInProgress, which lets
        // UpdateConnectionStateHandler open a new connection on the next Established event.
        liveConnection.Status = ConnectionStatus.LogonOK;
        
        await _dbConnection.ExecuteAsync(
            sql,
            new
            {
                Id = liveConnection.Id,
                EndTime = liveConnection.EndTime,
            });
    }
    
    private async Task CloseTransmissionIfInProgress(LiveTransmissionDto? transmission, DateTime endTime)
    {
        const string sql = """
              UPDATE DV_TRANSMISSION dt
              SET
                dt.TRA_STARTTIME = :StartTime,
                dt.TRA_ENDTIME = :EndTime
              WHERE dt.TRA_TRANSMISSIONID = :Id
            """;
        
        // An open transmission is one with a null EndTime; a missing transmission or one that
        // already has an end time is left alone.
        if (transmission is null or { EndTime: not null })
        {
            return;
        }

        transmission.EndTime = endTime;
        transmission.Status = TransmissionStatus.Completed;
        // A transmission that never got a start time is given the end time as its start, so it is
        // stored with zero duration, for example start 10:00:00 and end 10:00:00.
        transmission.StartTime ??= endTime;
        
        await _dbConnection.ExecuteAsync(
            sql,
            new
            {
                Id = transmission.Id,
                StartTime = transmission.StartTime,
                EndTime = transmission.EndTime,
            });
    }
}
