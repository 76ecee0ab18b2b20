/*
 * One user's quota figures: purchase limit, remaining and purchased amounts this month, current
 * balance and a top-up flag. None of these values is derived from another here; each is set
 * independently.
 */
namespace IxdeTec.Ship.Application.Dtos.Internet.Quota;
public class QuotaUserDto
{
    public long UserId { get; set; }
    public string Name { get; set; } = null!;
    public string Email { get; set; } = null!;
    public bool IsUserDeleted { get; set; }
    public double MaxQuotaPurchase {get; set;}
    public double RemainingThisMonth { get; set; }
    public double PurchasedThisMonth { get; set; }
    public double CurrentBalance { get; set; }
    public bool IsTopUpAllowed { get; set; }
    
}
