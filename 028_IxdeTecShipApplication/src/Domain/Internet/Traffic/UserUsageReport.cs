using IxdeTec.Ship.Application.Dtos.Internet.Traffic;
using IxdeTec.Ship.Application.Dtos.Shared;

namespace IxdeTec.Ship.Application.Domain.Internet.Traffic
{
/// <summary>
/// Builds one report page from per-user, per-gateway rows: roster users first, then users missing
/// from the roster, then at most one computer-rule row, before filtering, searching, sorting and
/// paging.
/// </summary>
public static class UserUsageReport
{
    // Fallback names for rows that have no name of their own:
    public const string ComputerRuleName = "Computer rule";          // traffic with no user
    public const string UnknownGatewayName = "Unknown gateway";      // traffic with no gateway
    public static string MissingUserName(long userId) => $"User {userId}"; // user not in the roster
    public static UserUsageReportDto Build(
        IReadOnlyCollection<UserGatewayUsageRow> rows,
        IEnumerable<RosterUser> roster,
        UserUsageReportOptions options)
    {
        // With a gateway filter, users who used nothing are not listed.
        bool gatewayScoped = options.GatewayId.HasValue;
        // Rows without a user are left out here and go to the computer-rule row instead. Each
        // roster match is removed below, so whatever remains afterwards belongs to users not in
        // the roster.
        var byUser = rows
               .Where(row => row.UserId.HasValue)
               .GroupBy(row => row.UserId!.Value)
               .ToDictionary(group => group.Key, group => group.ToList());
        var users = new List<UserUsageDto>();
        // Roster order is kept as given.
        foreach (var person in roster)
        {
            // Removing rather than reading keeps a user from being listed twice; with no match,
            // rules is null, which Used treats as empty.
            byUser.Remove(person.UserId, out var rules);
            var used = Used(rules);

            // A current user on hire with nothing used stays in the list at zero.
            bool currentWithoutRules = person.IsOnHire
                && person.UserStatus < RowStatus.Deleted
                && !gatewayScoped;
            // A roster user with only zero rows is still dropped when a gateway filter is set or
            // when the user is deleted or off hire.
            if (used.Count > 0 || currentWithoutRules)
                users.Add(UserRow(person, used));
        }

        // Users missing from the roster are listed under a fallback name as deleted.
        foreach (var (userId, rules) in byUser)
            users.Add(UserRow(new RosterUser
            {
                UserId = userId,
                Name = MissingUserName(userId),
                UserStatus = RowStatus.Deleted,
            }, Used(rules)));

        // Added last, so before sorting it always follows the user rows.
        var computerRule = ComputerRuleRow(rows.Where(row => !row.UserId.HasValue).ToList());
        if (computerRule != null)
            users.Add(computerRule);

        // Filters run before the search, and both run before the totals, so the totals cover only
        // the rows still matching.
        var filtered = Search(users.Where(user => Matches(user, options)).ToList(), options.Search);

        return new UserUsageReportDto
        {
            TotalCount = filtered.Count,
            // Over the whole filtered set, computer rule included, page size notwithstanding.
            TotalBytesThisMonth = filtered.Sum(user => user.BytesThisMonth),
            TotalBytesThisWeek = filtered.Sum(user => user.BytesThisWeek),
            TotalBytesToday = filtered.Sum(user => user.BytesToday),
            Users = Page(Sort(filtered, options), options.Offset, options.MaxSize),
        };
    }
    /// <summary>
    /// Sums over rows that Used has already cleaned, so a user with no traffic gets zeros and an
    /// empty gateway list.
    /// </summary>
    private static UserUsageDto TrafficRow(List<UserGatewayUsageRow> used) => new()
    {
        BytesThisMonth = used.Sum(row => row.BytesThisMonth),
        BytesThisWeek = used.Sum(row => row.BytesThisWeek),
        BytesToday = used.Sum(row => row.BytesToday),
        Gateways = used.ConvertAll(Gateway),
    };
    private static UserUsageDto UserRow(RosterUser person, List<UserGatewayUsageRow> used)
    {
        var row = TrafficRow(used);
        row.UserId = person.UserId;
        row.Name = person.Name;
        row.Email = person.Email;
        row.UserStatus = person.UserStatus;
        row.IsOnHire = person.IsOnHire;
        return row;
    }
    // Rows without a user, lumped into one row; absent when nothing was used.
    private static UserUsageDto? ComputerRuleRow(List<UserGatewayUsageRow> rows)
    {
        var used = Used(rows);
        if (used.Count == 0)
            return null;
        var row = TrafficRow(used);
        row.Name = ComputerRuleName;
        row.IsComputerRule = true;
        return row;
    }
    // Zero rows represent nothing and are dropped here.
    private static List<UserGatewayUsageRow> Used(List<UserGatewayUsageRow> rows) => (rows ?? [])
           .Where(row => row.BytesThisMonth > 0 || row.BytesThisWeek > 0 || row.BytesToday > 0)
           .OrderBy(row => row.GatewayName, StringComparer.OrdinalIgnoreCase)
           .ThenBy(row => row.GatewayId)
           .ToList();
    /// <summary>
    /// Without a gateway id, the row's own name and status are replaced: the name with the
    /// fallback, the status with its default.
    /// </summary>
    private static UserGatewayUsageDto Gateway(UserGatewayUsageRow row) => new()
    {
        GatewayId = row.GatewayId,
        GatewayName = row.GatewayId.HasValue ? row.GatewayName : UnknownGatewayName,
        GatewayStatus = row.GatewayId.HasValue ? row.GatewayStatus : default,
        BytesThisMonth = row.BytesThisMonth,
        BytesThisWeek = row.BytesThisWeek,
        BytesToday = row.BytesToday,
    };
    /// <summary>
    /// The attribution filter applies to every row; the status and on-hire filters apply only to
    /// user rows.
    /// </summary>
    private static bool Matches(UserUsageDto user, UserUsageReportOptions options)
    {
        var attribution = user.IsComputerRule ? UsageAttribution.ComputerRule : UsageAttribution.User;
        if (!MatchesAny(options.AttributedTo, attribution))
            return false;
        if (user.IsComputerRule)
            return true; // no user behind it, so neither filter applies
        if (!MatchesAny(options.UserStatuses, user.UserStatus))
            return false;
        return !options.OnHire.HasValue || options.OnHire.Value == user.IsOnHire;
    }
    private static bool MatchesAny<T>(IReadOnlyCollection<T>? allowed, T value)
            => allowed == null || allowed.Count == 0 || allowed.Contains(value);
    /// <summary>
    /// The search is a case-insensitive substring match on name or email, so a row with neither
    /// never matches.
    /// </summary>
    private static List<UserUsageDto> Search(List<UserUsageDto> users, string? search)
    {
        if (string.IsNullOrWhiteSpace(search))
            return users;
        return users
               .Where(user => Contains(user.Name, search) || Contains(user.Email, search))
               .ToList();
    }
    private static bool Contains(string? value, string search)
            => value?.Contains(search, StringComparison.OrdinalIgnoreCase) == true;
    // Ties are broken by name, then by user id.
    private static IEnumerable<UserUsageDto> Sort(List<UserUsageDto> users, UserUsageReportOptions options)
    {
        // Name uses case-insensitive comparison; any other sort key compares the byte counts as
        // longs.
        IOrderedEnumerable<UserUsageDto> ordered = options.SortBy == UserUsageSortBy.Name
            ? Order(users, user => user.Name, StringComparer.OrdinalIgnoreCase, options)
            : Order(users, Key(options.SortBy), Comparer<long>.Default, options);
        return ordered
           .ThenBy(user => user.Name, StringComparer.OrdinalIgnoreCase)
           .ThenBy(user => user.UserId);
    }
    private static IOrderedEnumerable<UserUsageDto> Order<TKey>(
        List<UserUsageDto> users, Func<UserUsageDto, TKey> key, IComparer<TKey> comparer, UserUsageReportOptions options)
            => options.Descending
            ? users.OrderByDescending(key, comparer)
            : users.OrderBy(key, comparer);
    /// <summary>
    /// Any value other than week or today sorts by month bytes.
    /// </summary>
    private static Func<UserUsageDto, long> Key(UserUsageSortBy sortBy) => sortBy switch
            {
                UserUsageSortBy.BytesThisWeek => user => user.BytesThisWeek,
                UserUsageSortBy.BytesToday => user => user.BytesToday,
                _ => user => user.BytesThisMonth,
        };
    private static List<UserUsageDto> Page(IEnumerable<UserUsageDto> users, int offset, int maxSize)
    {
        IEnumerable<UserUsageDto> page = users.Skip(offset);
        // A max size of zero or less returns everything after the offset.
        return (maxSize > 0 ? page.Take(maxSize) : page).ToList();
    }
}

public class UserUsageReportOptions
{
    // A gateway filter: users with nothing used are then left out.
    public long? GatewayId { get; set; }
    // Whitelists: null or empty allows everything.
    public IReadOnlyCollection<UsageAttribution>? AttributedTo { get; set; }
    public IReadOnlyCollection<RowStatus>? UserStatuses { get; set; }
    // Applies to user rows only; null allows both.
    public bool? OnHire { get; set; }
    public string? Search { get; set; }
    public UserUsageSortBy SortBy { get; set; }
    /// <summary>
    /// Largest first unless this is set to false.
    /// </summary>
    public bool Descending { get; set; } = true;
    // Offset, MaxSize: only "Users" is paged; every total stays over the whole filtered set.
    public int Offset { get; set; }
    public int MaxSize { get; set; }
}
}
