using IxdeTec.Ship.Application.Dtos.Connection;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Connection.Queries;

/// <summary>
/// Automatic connection is on when a scheduling method is set (DV_VESSEL.VES_SCHEDULINGMETHOD) and
/// some carrier configuration in use allows scheduling. The next time is, for Interval, the last
/// connection's start plus the connect interval in minutes (now when that has passed or there was
/// none), and for FixedTimes the next of the fixed times of day (UTC).
/// </summary>
public class GetNextConnectQueryHandler : BaseHandler, IRequestHandler<GetNextConnectQuery, NextConnectionDto>
{
    public GetNextConnectQueryHandler(DbConnection dbConnection) : base(dbConnection)
    {
    }

    public async Task<NextConnectionDto> Handle(GetNextConnectQuery query, CancellationToken cancellationToken)
    {
        var (schedulingMethod, interval) = await _dbConnection.QuerySingleAsync<(int, int)>(
            "SELECT NVL(VES_SCHEDULINGMETHOD, 0), NVL(VES_CONNECTINTERVAL, 0) FROM DV_VESSEL");
        var method = (ScheduleMethod)schedulingMethod;
        var schedulingAllowed = await _dbConnection.QuerySingleAsync<int>(
            @"SELECT COUNT(*) FROM DV_CARRIERVESSELCONF cvc
                JOIN DV_VESSELEQUIPMENT veq ON veq.VEQ_VESSELEQUIPMENTID = cvc.VEQ_VESSELEQUIPMENTID AND NVL(veq.VEQ_ROWSTATUS, 0) = 0
                WHERE NVL(cvc.CVC_ROWSTATUS, 0) = 0 AND cvc.CVC_SCHEDULINGALLOWED = 1");

        var next = new NextConnectionDto { AutomaticConnectEnabled = method != ScheduleMethod.None && schedulingAllowed > 0 };
        if (!next.AutomaticConnectEnabled)
        {
            return next;
        }

        var now = DateTime.UtcNow;
        if (method == ScheduleMethod.Interval)
        {
            var lastStart = await _dbConnection.QueryFirstOrDefaultAsync<DateTime?>("SELECT MAX(CON_STARTTIME) FROM DV_CONNECTION");
            var due = lastStart?.AddMinutes(interval) ?? now;
            next.NextConnectionTime = due < now ? now : due;
        }
        else if (method == ScheduleMethod.FixedTimes)
        {
            var times = await _dbConnection.QueryAsync<DateTime>("SELECT VSC_TIME FROM DV_VESSELSCHEDULE");
            next.NextConnectionTime = times
                .Select(t => now.Date + t.TimeOfDay)
                .Select(t => t <= now ? t.AddDays(1) : t)
                .OrderBy(t => t)
                .Cast<DateTime?>()
                .FirstOrDefault();
        }

        return next;
    }
}
