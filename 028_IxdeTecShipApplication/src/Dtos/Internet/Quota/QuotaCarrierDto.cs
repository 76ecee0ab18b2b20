/*
 * Quota terms for one carrier: free quota, period name and dates, top-up price and permission, and
 * a speed cap in kbps. PeriodDetails starts null until assigned.
 */
namespace IxdeTec.Ship.Application.Dtos.Internet.Quota;
public class QuotaCarrierDto
{
    public long CarrierId { get; set; }
    public double FreeQuota { get; set; }
    public string PeriodName { get; set; } = null!;
    public PeriodDetailsDto PeriodDetails { get; set; } = null!;
    public double TopUpPrice { get; set; }
    public bool TopUpAllowed { get; set; }
    public int SpeedCapKbps { get; set; }
}
