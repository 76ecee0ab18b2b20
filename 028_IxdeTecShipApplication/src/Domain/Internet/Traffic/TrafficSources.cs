/*
 * Holds two SQL fragments for per-user traffic totals. UnionSql turns four traffic tables into
 * rows of UserId, GatewayId, Ts and Bytes, limited to QueryStart inclusive through Now exclusive.
 * WindowSums is a select-list fragment meant to sum those rows per group over month, week and day
 * windows. The caller must wrap UnionSql as a derived table, group it, and bind QueryStart, Now,
 * MonthStart, WeekStart and DayStart.
 */
namespace IxdeTec.Ship.Application.Domain.Internet.Traffic;

public static class TrafficSources
{
    /// <summary>
    /// UNION ALL keeps every row, even identical ones, and null byte columns count as 0. Rows from
    /// the two web tables with the served-from-cache flag set to anything but 0 are left out.
    /// </summary>
    public const string UnionSql =
        """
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
        """;

    /// <summary>
    /// A CASE without ELSE leaves rows before a window's start out of that sum, and COALESCE turns
    /// an empty sum into 0. For example, 100 bytes early in the month plus 50 today give a month
    /// total of 150 and a today total of 50. Rows before QueryStart never reach these sums.
    /// </summary>
    public const string WindowSums =
        """
        COALESCE(SUM(CASE WHEN Ts >= :MonthStart THEN Bytes END), 0) BytesThisMonth,
        COALESCE(SUM(CASE WHEN Ts >= :WeekStart  THEN Bytes END), 0) BytesThisWeek,
        COALESCE(SUM(CASE WHEN Ts >= :DayStart   THEN Bytes END), 0) BytesToday
        """;
}
