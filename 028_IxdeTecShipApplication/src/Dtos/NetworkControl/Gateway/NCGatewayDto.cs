/*
 * Describes a gateway: its priority, MAC and IP, approval, online and override state with an
 * expiry, and its carrier vessel id.
 */
namespace IxdeTec.Ship.Application.Dtos.NetworkControl.Gateway;

public class NCGatewayDto
{
    public int Priority { get; set; }
    public string GatewayMacAddress { get; set; }
    public string GatewayIp { get; set; }
    public bool Approved { get; set; }
    public string Name { get; set; }
    public bool? Online { get; set; }
    public bool AllowOverride { get; set; }
    public bool? Overridden { get; set; }
    public double CarrierVesselId { get; set; }
    public DateTime? OverrideExpiration { get; set; }
    /// <summary>
    /// Both flags default to true when left unset, as in FailoverConfigurationDto.
    /// </summary>
    public bool AllowAutoTest { get; set; } = true;
    public bool InitAsOnline { get; set; } = true;
}
