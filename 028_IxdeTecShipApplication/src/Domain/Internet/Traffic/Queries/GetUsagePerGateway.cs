/*
 * Reports bytes per gateway for the current month, week and day. Handle first reads UsageWindows
 * from the database clock, then GetUsagePerGateway binds those windows to one static SQL
 * statement. GetUsagePerGateway is public, so a caller that already holds windows can reuse them.
 * The SQL unions four traffic tables into rows of gateway, timestamp and bytes. It sums those rows
 * conditionally per period and left joins the sums onto DV_CARRIERVESSELCONF.
 */
using IxdeTec.Ship.Application.Dtos.Internet.Traffic;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;
using IxdeTec.Ship.Application.Services.CarrierVesselConf;

namespace IxdeTec.Ship.Application.Domain.Internet.Traffic.Queries;

public class GetUsagePerGatewayQuery : IRequest<IEnumerable<GatewayUsageDto>>
{
}

public class GetUsagePerGatewayHandler : BaseHandler, IRequestHandler<GetUsagePerGatewayQuery, IEnumerable<GatewayUsageDto>>
{
    public GetUsagePerGatewayHandler(DbConnection dbConnection) : base(dbConnection)
    {
    }

    public async Task<IEnumerable<GatewayUsageDto>> Handle(GetUsagePerGatewayQuery query,
        CancellationToken cancellationToken)
    {
        var windows = await UsageWindows.FromDatabaseClock(_dbConnection, cancellationToken);
        return await GetUsagePerGateway(windows, cancellationToken);
    }

    /// <summary>
    /// One row per gateway carrier: every active gateway, even at zero, plus any gateway with traffic.
    /// Period totals come from the four tracked-traffic tables, anchored on the database clock.
    /// </summary>
    public Task<IEnumerable<GatewayUsageDto>> GetUsagePerGateway(UsageWindows windows, CancellationToken cancellationToken = default)
    {
        // The CommandDefinition carries the cancellation token so Dapper can cancel the command.
        // windows.AsParameters() supplies the named values the SQL binds: QueryStart, Now,
        // MonthStart, WeekStart and DayStart.
        return _dbConnection.QueryAsync<GatewayUsageDto>(new CommandDefinition(Sql, windows.AsParameters(), cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Source rows run from QueryStart inclusive to Now exclusive. Each period column sums only the
    /// rows at or after its own start, so a row after DayStart also counts toward week and month
    /// when their starts are earlier. Web rows served from cache are excluded. Because the outer
    /// query starts from DV_CARRIERVESSELCONF, traffic on a gateway id with no config row is not
    /// listed. Inactive gateways appear only when they have traffic. The Active status value is
    /// inlined into the text once, when the static string is built. The gateway id comes after the
    /// name in ORDER BY so that gateways with equal names still sort in a fixed order.
    /// </summary>
    private static readonly string Sql = $@"SELECT cvc.CVC_CARRIERVESSELID           GatewayId,
        COALESCE(cvc.CVC_DESCRIPTION, 'Gateway ' || cvc.CVC_CARRIERVESSELID) GatewayName,
        COALESCE(cvc.CVC_ROWSTATUS, 0)   Status,
        COALESCE(g.BytesThisMonth, 0)     BytesThisMonth,
        COALESCE(g.BytesThisWeek, 0)      BytesThisWeek,
        COALESCE(g.BytesToday, 0)         BytesToday
FROM DV_CARRIERVESSELCONF cvc
LEFT JOIN (
    SELECT t.GatewayId,
           COALESCE(SUM(CASE WHEN Ts >= :MonthStart THEN Bytes END), 0) BytesThisMonth,
COALESCE(SUM(CASE WHEN Ts >= :WeekStart  THEN Bytes END), 0) BytesThisWeek,
COALESCE(SUM(CASE WHEN Ts >= :DayStart   THEN Bytes END), 0) BytesToday
    FROM (
SELECT USR_USERID          UserId,
        CVC_CARRIERVESSELID GatewayId,
        TRA_FROM            Ts,
        COALESCE(TRA_BYTESFROMVESSEL, 0) + COALESCE(TRA_BYTESTOVESSEL, 0) Bytes
FROM DV_TRAFFIC
WHERE TRA_FROM >= :QueryStart
      AND TRA_FROM < :Now
UNION ALL
SELECT USR_USERID          UserId,
        CVC_CARRIERVESSELID GatewayId,
        TRS_DATE            Ts,
        COALESCE(TRS_BYTESFROMVESSEL, 0) + COALESCE(TRS_BYTESTOVESSEL, 0) Bytes
FROM DV_TRAFFICSUM
WHERE TRS_DATE >= :QueryStart
      AND TRS_DATE < :Now
UNION ALL
SELECT USR_USERID          UserId,
        CVC_CARRIERVESSELID GatewayId,
        WST_TIME            Ts,
        COALESCE(WST_SIZE, 0) Bytes
FROM DV_WEB4SEATRAFFIC
WHERE WST_TIME >= :QueryStart
      AND WST_TIME < :Now
      AND WST_SERVEDFROMCACHE = 0
UNION ALL
SELECT USR_USERID          UserId,
        CVC_CARRIERVESSELID GatewayId,
        WSU_DATE            Ts,
        COALESCE(WSU_AMOUNT, 0) Bytes
FROM DV_W4SUSERUSAGE
WHERE WSU_DATE >= :QueryStart
      AND WSU_DATE < :Now
      AND WSU_SERVEDFROMCACHE = 0
    ) t
    GROUP BY t.GatewayId
) g ON g.GatewayId = cvc.CVC_CARRIERVESSELID
WHERE COALESCE(cvc.CVC_ROWSTATUS, 0) = {(int)CarrierVesselConfStatus.Active}
      OR g.GatewayId IS NOT NULL
ORDER BY GatewayName, cvc.CVC_CARRIERVESSELID";
}
