/*
 * A gateway available for login, with its carrier, top-up price, free quota, priority and a speed
 * hint. Prices and quota are doubles, whereas PurchaseQuotaDto uses decimal.
 */
namespace IxdeTec.Ship.Application.Dtos.Internet.Login;
public class InternetAllowedGatewayDto
{
    public long Id { get; set; }
    public string Name { get; set; } = null!;
    public string Carrier { get; set; } = null!;
    public bool TopUpAllowed { get; set; }
    public double TopUpPrice { get; set; }
    public double FreeQuota { get; set; }
    public bool IsEnabled { get; set; }
    public int Priority { get; set; }
    public long MaxSpeedHintKbps { get; set; }
}
