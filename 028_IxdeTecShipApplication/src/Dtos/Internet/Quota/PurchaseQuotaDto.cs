/*
 * A purchase amount as a decimal; nothing here bounds it.
 */
namespace IxdeTec.Ship.Application.Dtos.Internet.Quota;
public class PurchaseQuotaDto
{
    public decimal Amount { get; set; }
}
