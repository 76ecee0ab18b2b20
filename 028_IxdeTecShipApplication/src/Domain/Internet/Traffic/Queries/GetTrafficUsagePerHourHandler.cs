/*
 * Returns hourly traffic totals per connection method for about the last day. Rows from DV_TRAFFIC
 * alone are grouped by the hour of TRA_FROM and by carrier description. The query takes no input
 * and binds no parameters.
 */
using IxdeTec.Ship.Application.Dtos.Internet.Traffic;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Internet.Traffic.Queries;

public class GetTrafficUsagePerHourQuery : IRequest<IEnumerable<TrafficUsageDto>>
{
}

public class GetTrafficUsagePerHourHandler : BaseHandler, IRequestHandler<GetTrafficUsagePerHourQuery, IEnumerable<TrafficUsageDto>>
{
    public GetTrafficUsagePerHourHandler(DbConnection dbConnection) : base(dbConnection)
    {
    }

    public Task<IEnumerable<TrafficUsageDto>> Handle(GetTrafficUsagePerHourQuery query, CancellationToken cancellationToken)
    {
        // TRUNC with 'HH' cuts each timestamp to its hour, and subtracting 1 in date arithmetic
        // means one day. Example: at 14:30, the bucket for 14:00 yesterday is not later than 14:30
        // yesterday, so it is dropped. The buckets kept run from 15:00 yesterday to 14:00 today.
        var sql = @"SELECT TRUNC(dt.TRA_FROM, 'HH') DateTime,
                               SUM(dt.TRA_BYTESFROMVESSEL) BytesFrom,
                               SUM(dt.TRA_BYTESTOVESSEL) BytesTo,
                               dc.CVC_DESCRIPTION ""Method""
                        FROM DV_TRAFFIC dt
                        LEFT JOIN DV_CARRIERVESSELCONF dc ON dc.CVC_CARRIERVESSELID = dt.CVC_CARRIERVESSELID
                        WHERE TRUNC(dt.TRA_FROM, 'HH') > get_utc_date() - 1
                        GROUP BY TRUNC(dt.TRA_FROM, 'HH'),
                                 dc.CVC_DESCRIPTION
                        ORDER BY DateTime";

        return _dbConnection.QueryAsync<TrafficUsageDto>(sql);
    }
}
