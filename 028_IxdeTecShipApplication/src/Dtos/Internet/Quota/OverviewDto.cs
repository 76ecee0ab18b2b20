/*
 * Quota settings summary: currency, purchase limits, which quota kinds are enabled, logout
 * behaviour and a device limit.
 */
namespace IxdeTec.Ship.Application.Dtos.Internet.Quota;
public class OverviewDto
{
    public string QuotaCurrency { get; set; } = null!;
    public double MaxQuotaPurchase { get; set; }
    public double MinTransaction { get; set; }
    public bool MBQuotaEnabled { get; set; }
    public bool TimeQuotaEnabled { get; set; }
    public bool LogoutOnBrowserWindowClose { get; set; }
    public int MaxNumberOfDevices { get; set; }
}
