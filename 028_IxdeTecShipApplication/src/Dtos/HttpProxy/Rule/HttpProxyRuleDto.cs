namespace IxdeTec.Ship.Application.Dtos.HttpProxy.Rule;
/// <summary>
/// Adds an id, a ship id and display names to a rule; it also inherits the computed cloud proxy
/// flag.
/// </summary>
public class HttpProxyRuleDto : CreateHttpProxyRuleDto
{
    public long Id { get; set; }
    public long ShipId { get; set; }
    public string? CarrierName { get; set; }
    public string? AccountGroupName { get; set; }
    public string? CloudProxyServerName { get; set; }
}
