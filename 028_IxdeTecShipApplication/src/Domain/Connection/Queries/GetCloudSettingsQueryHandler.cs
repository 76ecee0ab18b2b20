/*
 * Reads the ship's cloud settings in two queries: the vessel row first, then, only when that row
 * exists, the schedule times, which are attached to it as a list.
 */
using IxdeTec.Ship.Application.Dtos.Connection;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Connection.Queries;

/// <summary>
/// The cloud connection settings of the ship (DV_VESSEL) with its fixed connect times
/// (DV_VESSELSCHEDULE), by time of day.
/// </summary>
public class GetCloudSettingsQueryHandler : BaseHandler, IRequestHandler<GetCloudSettingsQuery, GetCloudSettingsDto>
{
    public GetCloudSettingsQueryHandler(DbConnection dbConnection) : base(dbConnection)
    {
    }

    public async Task<GetCloudSettingsDto> Handle(GetCloudSettingsQuery query, CancellationToken cancellationToken)
    {
        // Scheduling method, always-resume and protocol flag read as 0 when null; the LCR,
        // interval and default-carrier columns come back as stored, nulls included.
        var sql = @"SELECT NVL(VES_SCHEDULINGMETHOD, 0) ScheduleMethod,
                           NVL(VES_ALWAYSRESUME, 0) AlwaysResume,
                           VES_NOTIFYLCRFAIL NotifyLcrFail,
                           VES_LCRDELAY LcrDelay,
                           VES_SEAUPDATEINTERVAL SeaUpdateInterval,
                           VES_CONNECTINTERVAL ConnectionInterval,
                           NVL(VES_USETRANSMISSIONPROTOCOL, 0) UsesNewProtocol,
                           VES_DEFAULTCARRIERVESSELID DefaultCarrierVesselId
                    FROM DV_VESSEL";
        var settings = await _dbConnection.QueryFirstOrDefaultAsync<GetCloudSettingsDto>(sql);
        // With no DV_VESSEL row the caller gets null, not an empty settings object.
        if (settings is null)
        {
            return null;
        }

        // All schedule rows are read with no vessel filter, sorted by stored time; an empty table
        // gives an empty list.
        settings.Schedule = (await _dbConnection.QueryAsync<ScheduleTimeDto>(
            "SELECT VSC_VESSELSCHEDULEID Id, VSC_TIME Time FROM DV_VESSELSCHEDULE ORDER BY VSC_TIME")).ToList();

        return settings;
    }
}
