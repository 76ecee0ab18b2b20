/*
 * Lists the sort keys for user usage results and the two ways usage can be attributed.
 */
namespace IxdeTec.Ship.Application.Dtos.Internet.Traffic;

public enum UserUsageSortBy
{
    BytesThisMonth,
    BytesThisWeek,
    BytesToday,
    Name
}

public enum UsageAttribution
{
    User,
    ComputerRule
}
