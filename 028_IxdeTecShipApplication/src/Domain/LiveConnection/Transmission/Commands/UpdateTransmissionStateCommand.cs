/*
 * Applies a started or completed event for the upload or download transmission of the cached live
 * connection. Handle reads the connection from cache, picks the transmission DTO that matches the
 * command's case, and passes that object to UpdateTransmission. UpdateTransmission changes its
 * times and status in place and writes the times to DV_TRANSMISSION. The connection is then stored
 * back in cache. A failure at any step is logged and returns false, and in that case the cache is
 * not re-set.
 */
using IxdeTec.Client.LiveConnection;
using IxdeTec.Ship.Application.Cache;
using IxdeTec.Ship.Application.Dtos.LiveConnection;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using Microsoft.Extensions.Logging;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.LiveConnection.Transmission.Commands;

public record UpdateTransmissionStateCommand(
    UpdateTransmissionState UpdateTransmissionState
    ) : IRequest<bool>;

public class UpdateTransmissionStateHandler(
    DbConnection dbConnection,
    IMediator mediator,
    IShipApiCacheProvider shipApiCacheProvider,
    ILogger<UpdateTransmissionStateHandler> logger
    ) : BaseHandler(dbConnection), IRequestHandler<UpdateTransmissionStateCommand, bool>
{
    private readonly IMediator _mediator = mediator;
    private readonly IShipApiCacheProvider _shipApiCacheProvider = shipApiCacheProvider;
    private readonly ILogger<UpdateTransmissionStateHandler> _logger = logger;

    /// <summary>
    /// Updates transmission status and correct connection and transmission data in cache.
    /// </summary>
    /// <param name="command"></param>
    /// <param name="cancellationToken"></param>
    /// <returns><see cref="bool"/>True if updated correctly</returns>
    public async Task<bool> Handle(UpdateTransmissionStateCommand command, CancellationToken cancellationToken)
    {
        try
        {
            var liveConnection = await _shipApiCacheProvider.GetLiveConnectionAsync();

            _logger.LogInformation("[{ClassName}] Updating transmission state: {TransmissionState} for connection id: {ConnectionId}.", nameof(UpdateTransmissionStateHandler), command.UpdateTransmissionState.DataCase, liveConnection.Id);

            // A DataCase other than Upload or Download changes nothing, but the connection is
            // still re-set in cache and true is returned.
            switch (command.UpdateTransmissionState.DataCase)
            {
                case UpdateTransmissionState.DataOneofCase.Upload:
                    // The DTO is passed by reference, so the changes made in UpdateTransmission
                    // show up on liveConnection before it is cached.
                    await UpdateTransmission(command.UpdateTransmissionState.Upload, liveConnection.UploadTransmission);
                    break;
                case UpdateTransmissionState.DataOneofCase.Download:
                    await UpdateTransmission(command.UpdateTransmissionState.Download, liveConnection.DownloadTransmission);
                    break;
            }

            // This runs only after the database write has succeeded.
            _shipApiCacheProvider.SetLiveConnection(liveConnection);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("[{ClassName}] Error during performing operation on database, Message: {ExceptionMessage}", nameof(UpdateTransmissionStateHandler), ex.Message);

            return false;
        }
    }

    /// <summary>
    /// Updates transmission status to: <see cref="TransmissionStatus.Started"/> when the transmission begins,
    /// or to <see cref="TransmissionStatus.Completed"/> when it ends
    /// </summary>
    /// <param name="transmissionState"></param>
    /// <param name="liveTransmissionDto"></param>
    /// <returns></returns>
    private async Task UpdateTransmission(TransmissionState transmissionState, LiveTransmissionDto liveTransmissionDto)
    {
        // Both times are written on every call, so the row mirrors the DTO's current StartTime and
        // EndTime whatever the event was.
        var sql = @"UPDATE DV_TRANSMISSION dt
              SET
                dt.TRA_STARTTIME = :StartTime,
                dt.TRA_ENDTIME = :EndTime
              WHERE dt.TRA_TRANSMISSIONID = :Id";

        // Any other case leaves the DTO untouched, but the UPDATE below still runs with its
        // existing values.
        switch (transmissionState.DataCase)
        {
            case TransmissionState.DataOneofCase.Started:

                // A restart takes a fresh UTC start time and clears the earlier EndTime, so a
                // transmission that completed and then started again reads as in progress.
                liveTransmissionDto.StartTime = DateTime.UtcNow;
                liveTransmissionDto.Status = TransmissionStatus.Started;
                if (liveTransmissionDto.EndTime != null)
                {
                    liveTransmissionDto.EndTime = null;
                }

                break;
            case TransmissionState.DataOneofCase.Completed:

                // Completion keeps the existing StartTime and only stamps the end time.
                liveTransmissionDto.EndTime = DateTime.UtcNow;
                liveTransmissionDto.Status = TransmissionStatus.Completed;

                break;
        }

        await _dbConnection.ExecuteAsync(sql, new
        {
            Id = liveTransmissionDto.Id,
            StartTime = liveTransmissionDto.StartTime,
            EndTime = liveTransmissionDto.EndTime
        });

        _logger.LogInformation("[{ClassName}] Transmission id: {TransmissionId} updated to: {TransmissionState}.", nameof(UpdateTransmissionStateHandler), liveTransmissionDto.Id, transmissionState.DataCase);
    }
}
