namespace IxdeTec.Ship.Application.Dtos.Internet.Quota;
/// <summary>
/// Adds the purchased price, balances, period spending and a hire flag to one user's quota figures.
/// </summary>
public class QuotaTransactionDetailsDto: QuotaUserDto
{
    public double PurchasedPrice { get; set; } 
    public double StartOfMonthBalance { get; set; }
    public double TotalMoneySpentInPeriod { get; set; }
    public bool IsHireActive { get; set; }
}
