/*
 * A sale of quota to a buyer, with a nullable optional price.
 */
namespace IxdeTec.Ship.Application.Dtos.Internet.Quota;
public class SellQuotaDto
{
    public long BuyerId { get; set; }
    public decimal Amount { get; set; }
    public decimal? Price { get; set; }
}
