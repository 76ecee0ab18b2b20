using System.Data.Common;
using Dapper;

namespace IxdeTec.Ship.Application.Domain.Internet.Traffic;

/// <summary>
/// Holds one anchor instant from which all report windows are derived, so the day, week and month
/// bounds stay consistent.
/// </summary>
public readonly record struct UsageWindows: IEquatable<UsageWindows>
{
    private const string DatabaseNowSql = "SELECT get_utc_date() FROM DUAL";
    
    /// <summary>
    /// Private so every instance goes through For and its Local-to-UTC rule.
    /// </summary>
    private UsageWindows(DateTime now)
    {
        Now = now;
    }

    /// <summary>Anchor; converted to UTC if a Local instant were ever passed in.</summary>
    public DateTime Now { get; }

    /// <summary>Start of the current day in the anchor's Kind.</summary>
    public DateTime DayStart => Now.Date;

    /// <summary>Start of the current ISO week (Monday in the anchor's Kind) in the anchor's Kind.</summary>
    public DateTime WeekStart => DayStart.AddDays(-(((int)DayStart.DayOfWeek + 6) % 7));

    /// <summary>Start of the current month in the anchor's Kind.</summary>
    public DateTime MonthStart => new(Now.Year, Now.Month, 1, 0, 0, 0, Now.Kind);

    /// <summary>Lower bound for the batched SQL scan — the earlier of monthStart / weekStart.</summary>
    public DateTime QueryStart => MonthStart < WeekStart ? MonthStart : WeekStart;

    /// <summary>Dapper-ready parameter bag. Dapper handles IDictionary and anonymous objects natively.</summary>
    public DynamicParameters AsParameters() => new(new
    {
        Now,
        QueryStart,
        MonthStart,
        WeekStart,
        DayStart,
    });

    /// <summary>
    /// Builds a UsageWindows from the database's clock — use this instead of
    /// <see cref="For"/> with DateTime.UtcNow whenever the query compares
    /// against timestamps stored in Oracle, so a drifting app-server clock
    /// can't shift the day/week/month window boundaries.
    /// </summary>
    public static async Task<UsageWindows> FromDatabaseClock(DbConnection dbConnection,
        CancellationToken cancellationToken = default)
    {
        // Throws if the clock query returns no row.
        var now = await dbConnection.QueryFirstAsync<DateTime>(
            new CommandDefinition(DatabaseNowSql, cancellationToken: cancellationToken));
        
        return For(now);
    }
    
    /// <summary>
    /// Local instants are converted to UTC; Utc and Unspecified values keep their Kind unchanged,
    /// so every window shares that Kind.
    /// </summary>
    public static UsageWindows For(DateTime now) =>
        new(now.Kind == DateTimeKind.Local ? now.ToUniversalTime() : now);
}
