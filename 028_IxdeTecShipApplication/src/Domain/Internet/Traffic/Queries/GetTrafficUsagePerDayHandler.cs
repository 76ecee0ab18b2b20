/*
 * Returns daily traffic totals per connection method, read with Dapper. Two traffic tables are
 * merged and ordered by day. When query.Days is null, both WHERE fragments stay empty and all
 * history is read. When it is set, each branch keeps only days after today minus Days. The handler
 * returns Dapper's task without awaiting it.
 */
using IxdeTec.Ship.Application.Dtos.Internet.Traffic;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Internet.Traffic.Queries;

public class GetTrafficUsagePerDayHandler : BaseHandler, IRequestHandler<GetTrafficUsagePerDayQuery, IEnumerable<TrafficUsageDto>>
{
    public GetTrafficUsagePerDayHandler(DbConnection dbConnection) : base(dbConnection)
    {
    }

    public Task<IEnumerable<TrafficUsageDto>> Handle(GetTrafficUsagePerDayQuery query, CancellationToken cancellationToken)
    {
        var trafficWhere = "";
        var infoWhere = "";
        // Example: with Days = 7, a day is kept only when its truncated date is strictly after
        // today minus 7. That keeps today and the six days before it, seven days in all. Days is
        // bound as :Days and never spliced into the text.
        if (query.Days != null)
        {
            trafficWhere = "WHERE TRUNC(dt.TRA_FROM) > TRUNC(get_utc_date()) - :Days";
            infoWhere = "WHERE TRUNC(dt2.TRS_DATE) > TRUNC(get_utc_date()) - :Days";
        }
        // Rows are grouped by the day of TRA_FROM and TRS_DATE, so each branch yields one row per day
        // and method. UNION ALL keeps a row from each table even when the two repeat exactly.
        var sql = $@"SELECT *
                         FROM (
                             SELECT TRUNC(dt.TRA_FROM) DateTime,
                                    SUM(TRA_BYTESFROMVESSEL) BytesFrom,
                                    SUM(TRA_BYTESTOVESSEL) BytesTo,
                                    dc.CVC_DESCRIPTION ""Method""
                             FROM DV_TRAFFIC dt
                             LEFT JOIN DV_CARRIERVESSELCONF dc ON dc.CVC_CARRIERVESSELID = dt.CVC_CARRIERVESSELID
                             {trafficWhere}
                             GROUP BY TRUNC(dt.TRA_FROM), dc.CVC_DESCRIPTION
                             UNION ALL
                             SELECT TRUNC(dt2.TRS_DATE) DateTime,
                                    SUM(dt2.TRS_BYTESFROMVESSEL) BytesFrom,
                                    SUM(dt2.TRS_BYTESTOVESSEL) BytesTo,
                                    dc2.CVC_DESCRIPTION ""Method""
                             FROM DV_TRAFFICSUM dt2
                             LEFT JOIN DV_CARRIERVESSELCONF dc2 ON dc2.CVC_CARRIERVESSELID = dt2.CVC_CARRIERVESSELID
                             {infoWhere}
                             GROUP BY TRUNC(dt2.TRS_DATE), dc2.CVC_DESCRIPTION
                         ) ORDER BY DateTime";

        // Days is passed as a parameter even when it is null, although the SQL then has no :Days
        // in it. Dapper maps the aliases DateTime, BytesFrom, BytesTo and Method onto
        // TrafficUsageDto by name. The LEFT JOIN leaves Method null for traffic with no carrier
        // config row.
        return _dbConnection.QueryAsync<TrafficUsageDto>(sql, new { query.Days });
    }
}
