/*
 * Builds a per-user usage report. Handle reads UsageWindows from the database clock and passes
 * them to GetUsagePerUser. That method first loads per-user, per-gateway byte sums, for one
 * gateway when GatewayId is set, and collects the distinct non-null user ids from them. It then
 * loads a roster of on-hire crew plus those spenders and logs any spender with no DV_USER row.
 * Last, it hands the traffic, the roster and the query options to UserUsageReport.Build. Each SQL
 * text is built once into a static field, and only the bind values change per call.
 */
using IxdeTec.Ship.Application.Dtos.Internet.Traffic;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using Microsoft.Extensions.Logging;
using System.Data.Common;
using IxdeTec.Ship.Application.Services.CarrierVesselConf;

namespace IxdeTec.Ship.Application.Domain.Internet.Traffic.Queries;

public class GetUsagePerUserQuery : UserUsageReportOptions, IRequest<UserUsageReportDto>
{
}

public class GetUsagePerUserHandler : BaseHandler, IRequestHandler<GetUsagePerUserQuery, UserUsageReportDto>
{
    /// <summary>
    /// Oracle's 1000-item ceiling on an IN list.
    /// </summary>
    private const int MaxInListSize = 1000;

    /// <summary>
    /// Cap on how many unmatched user ids the log lists, so bad data cannot flood it.
    /// </summary>
    private const int MaxLoggedUserIds = 20;

    private readonly ILogger<GetUsagePerUserHandler> _logger;

    public GetUsagePerUserHandler(DbConnection dbConnection, ILogger<GetUsagePerUserHandler> logger) : base(dbConnection)
    {
        _logger = logger;
    }

    /// <summary>
    /// Per-user, per-gateway period bytes from the four tracked-traffic tables, anchored on the database clock.
    /// The period columns are conditional sums over the same loaded rows.
    /// </summary>
    private static string TrafficSqlWith(string gatewayFilter)
    {
        // Traffic on a gateway with no config row is kept, not dropped, because the join is a LEFT
        // JOIN from the sums. Such rows get the Archived status and a "Gateway n" name. The
        // gateway filter comes before GROUP BY, so it narrows the rows that are summed.
        return $@"SELECT g.UserId,
        g.GatewayId,
        COALESCE(cvc.CVC_DESCRIPTION, 'Gateway ' || g.GatewayId) GatewayName,
        CASE WHEN cvc.CVC_CARRIERVESSELID IS NULL THEN {(int)CarrierVesselConfStatus.Archived}
             ELSE COALESCE(cvc.CVC_ROWSTATUS, 0) END GatewayStatus,
        g.BytesThisMonth,
        g.BytesThisWeek,
        g.BytesToday
FROM (
    SELECT t.UserId,
           t.GatewayId,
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
    {gatewayFilter}
    GROUP BY t.UserId, t.GatewayId
) g
LEFT JOIN DV_CARRIERVESSELCONF cvc ON cvc.CVC_CARRIERVESSELID = g.GatewayId";
    }

    /// <summary>
    /// An empty filter leaves the subquery unfiltered, so traffic on every gateway is summed.
    /// </summary>
    private static readonly string TrafficSql = TrafficSqlWith("");

    private static readonly string TrafficSqlForGateway = TrafficSqlWith("WHERE t.GatewayId = :GatewayId");

    private static string RosterSqlWith(string filter)
    {
        // IsOnHire is 1 when some DV_HIRE row overlaps the span from Today up to Tomorrow: the
        // hire starts before Tomorrow and ends at or after Today. Example: a hire that ends
        // exactly at Today counts, and one that starts exactly at Tomorrow does not.
        return $@"SELECT r.UserId, r.Name, r.Email, r.UserStatus, r.IsOnHire
FROM (
    SELECT u.USR_USERID UserId,
            u.USR_NAME   Name,
            u.USR_EMAIL  Email,
            COALESCE(u.USR_ROWSTATUS, 0) UserStatus,
            CASE WHEN EXISTS (
                     SELECT 1
                     FROM DV_HIRE h
                     WHERE h.USR_USERID = u.USR_USERID
                           AND h.HIR_FROM < :Tomorrow
                           AND h.HIR_TO  >= :Today
                 ) THEN 1 ELSE 0 END IsOnHire
    FROM DV_USER u
) r
WHERE {filter}";
    }

    /// <summary>
    /// Crew means a user status below 2, with null read as 0, plus being on hire for the day.
    /// </summary>
    private static readonly string RosterSqlForCrew = RosterSqlWith("r.UserStatus < 2 AND r.IsOnHire = 1");

    /// <summary>
    /// Dapper expands the SpenderIds array into a list of bind values. This is why callers split
    /// the ids into chunks no larger than MaxInListSize.
    /// </summary>
    private static readonly string RosterSqlForSpenders = RosterSqlWith("r.UserId IN :SpenderIds");

    public async Task<UserUsageReportDto> Handle(GetUsagePerUserQuery query, CancellationToken cancellationToken)
    {
        // The period window is anchored on the database clock, not the app server's.
        var windows = await UsageWindows.FromDatabaseClock(_dbConnection, cancellationToken);
        return await GetUsagePerUser(query, windows, cancellationToken);
    }

    public async Task<UserUsageReportDto> GetUsagePerUser(GetUsagePerUserQuery query, UsageWindows windows, CancellationToken cancellationToken = default)
    {
        // The rows are materialized because they are scanned for ids here and then passed whole to
        // Build.
        var traffic = (await GetTraffic(query.GatewayId, windows, cancellationToken)).ToList();

        // Rows with a null UserId trigger no roster lookup and no warning, but they stay in the
        // traffic handed to Build.
        var spenderIds = traffic
            .Where(row => row.UserId is not null)
            .Select(row => row.UserId!.Value)
            .Distinct()
            .ToList();

        // DayStart serves as "today" for the on-hire check.
        var roster = (await GetRoster(spenderIds, windows.DayStart, cancellationToken)).ToList();

        // This step only logs and does not change what is returned.
        WarnAboutSpendersWithNoUserRow(spenderIds, roster);

        return UserUsageReport.Build(traffic, roster, query);
    }

    /// <summary>
    /// Every spender should have a user row. If one does not, the data is off, not the report,
    /// and that is worth a warning.
    /// </summary>
    private void WarnAboutSpendersWithNoUserRow(List<long> spenderIds, List<RosterUser> roster)
    {
        var known = roster.Select(person => person.UserId).ToHashSet();
        var unmatched = spenderIds.Where(id => !known.Contains(id)).ToList();

        if (unmatched.Count == 0)
        {
            return;
        }

        // The log lists only the first MaxLoggedUserIds ids, while Count gives the full number.
        // Example: 35 unmatched ids log a count of 35 and list 20 of them.
        _logger.LogWarning(
            "[{Class}] Traffic charged to {Count} user id(s) with no DV_USER row: {UserIds}. " +
            "The bytes are still counted and the rows reported as deleted.",
            nameof(GetUsagePerUserHandler),
            unmatched.Count,
            unmatched.Take(MaxLoggedUserIds));
    }

    private Task<IEnumerable<UserGatewayUsageRow>> GetTraffic(long? gatewayId, UsageWindows windows, CancellationToken cancellationToken)
    {
        var parameters = windows.AsParameters();
        // GatewayId is bound only for the filtered SQL, the only text that references it.
        if (gatewayId is not null)
        {
            parameters.Add("GatewayId", gatewayId.Value);
        }

        var sql = gatewayId is null ? TrafficSql : TrafficSqlForGateway;

        return _dbConnection.QueryAsync<UserGatewayUsageRow>(
            new CommandDefinition(sql, parameters, cancellationToken: cancellationToken));
    }

    /// <summary>
    /// On-hire crew, then every user with traffic in the period, so spend charged to someone
    /// who has since gone off hire shows up too. The overlap is merged by id.
    /// </summary>
    private async Task<IEnumerable<RosterUser>> GetRoster(List<long> spenderIds, DateTime today, CancellationToken cancellationToken)
    {
        // The dictionary is keyed by user id, so a person who is both on hire and a spender
        // appears once. The spender pass runs second, so its row replaces the crew row for the
        // same id.
        var byId = new Dictionary<long, RosterUser>();

        // The crew query passes null ids, so no SpenderIds parameter is bound.
        foreach (var person in await Roster(RosterSqlForCrew, null, today, cancellationToken))
        {
            byId[person.UserId] = person;
        }

        // Chunk splits, for example, 2,500 ids into chunks of 1,000, 1,000 and 500, and each chunk
        // gets its own query. With no spenders there are no chunks, and no IN query runs.
        foreach (var chunk in spenderIds.Chunk(MaxInListSize))
        {
            foreach (var person in await Roster(RosterSqlForSpenders, chunk, today, cancellationToken))
            {
                byId[person.UserId] = person;
            }
        }

        return byId.Values;
    }

    private Task<IEnumerable<RosterUser>> Roster(string sql, long[]? spenderIds, DateTime today, CancellationToken cancellationToken)
    {
        var parameters = new DynamicParameters();
        parameters.Add("Today", today);
        // Tomorrow is Today plus one day, so the hire check covers one day starting at the given
        // value.
        parameters.Add("Tomorrow", today.AddDays(1));
        if (spenderIds is not null)
        {
            parameters.Add("SpenderIds", spenderIds);
        }

        return _dbConnection.QueryAsync<RosterUser>(
            new CommandDefinition(sql, parameters, cancellationToken: cancellationToken));
    }
}
