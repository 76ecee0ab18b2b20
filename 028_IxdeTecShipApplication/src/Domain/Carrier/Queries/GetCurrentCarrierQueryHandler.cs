namespace IxdeTec.Ship.Application.Domain.Carrier.Queries;

/// <summary>
/// Handler of GetCurrentCarrierQuery; its name is also the log category of the usage queries
/// (GetDailyUsageHandler, GetPeriodUsageHandler). Its Handle comes with the carrier jobs.
/// </summary>
public class GetCurrentCarrierQueryHandler
{
}
