/*
 * Saves the ship's cloud connection settings in a fixed order: open a transaction on the shared
 * connection, update the vessel row, delete the vessel's schedule times, insert the new ones, and
 * commit only after every statement has run.
 */
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Connection.Commands;

/// <summary>
/// Writes the cloud connection settings to DV_VESSEL and replaces the fixed connect times, in one
/// transaction.
/// </summary>
public class UpdateCloudSettingsCommandHandler : BaseHandler, IRequestHandler<UpdateCloudSettingsCommand, ErrorResult>
{
    public UpdateCloudSettingsCommandHandler(DbConnection dbConnection) : base(dbConnection)
    {
    }

    public async Task<ErrorResult> Handle(UpdateCloudSettingsCommand command, CancellationToken cancellationToken)
    {
        var settings = command.UpdateCloudSettings;
        // If any statement throws before CommitAsync, disposing the uncommitted transaction rolls
        // back the vessel update and the schedule delete together.
        await using var transaction = await _dbConnection.BeginTransactionAsync(cancellationToken);
        // The vessel id from BaseHandler keys both the vessel update and every schedule row
        // written below.
        var vesselId = await GetVesselId();

        // Booleans are stored as 0 or 1 through Convert.ToInt32, and the schedule method as its
        // enum number.
        await _dbConnection.ExecuteAsync(
            @"UPDATE DV_VESSEL
                SET VES_SCHEDULINGMETHOD = :ScheduleMethod, VES_ALWAYSRESUME = :AlwaysResume, VES_NOTIFYLCRFAIL = :NotifyLcrFail,
                    VES_LCRDELAY = :LcrDelay, VES_SEAUPDATEINTERVAL = :SeaUpdateInterval, VES_CONNECTINTERVAL = :ConnectionInterval,
                    VES_USETRANSMISSIONPROTOCOL = :UsesNewProtocol, VES_DEFAULTCARRIERVESSELID = :DefaultCarrierVesselId
                WHERE VES_VESSELID = :vesselId",
            new
            {
                ScheduleMethod = (int)settings.ScheduleMethod,
                AlwaysResume = Convert.ToInt32(settings.AlwaysResume),
                settings.NotifyLcrFail,
                settings.LcrDelay,
                settings.SeaUpdateInterval,
                settings.ConnectionInterval,
                UsesNewProtocol = Convert.ToInt32(settings.UsesNewProtocol),
                settings.DefaultCarrierVesselId,
                vesselId
            });

        await _dbConnection.ExecuteAsync("DELETE FROM DV_VESSELSCHEDULE WHERE VES_VESSELID = :vesselId", new { vesselId });
        // A null Schedule is treated as empty, which leaves the vessel with no fixed times after
        // the delete.
        foreach (var time in settings.Schedule ?? [])
        {
            // Ids are prefixed by the vessel id: vessel 3 and sequence value 42 give 3000000042.
            await _dbConnection.ExecuteAsync(
                @"INSERT INTO DV_VESSELSCHEDULE (VSC_VESSELSCHEDULEID, VES_VESSELID, VSC_TIME)
                    VALUES ((:vesselId * 1000000000) + DV_VESSELSCHEDULE_SEQ.NEXTVAL, :vesselId, :Time)",
                new { vesselId, time.Time });
        }

        await transaction.CommitAsync(cancellationToken);

        return ErrorResult.Success();
    }
}
