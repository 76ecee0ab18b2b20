/*
 * Holds one gateway's IP, MAC address, name, approval flag and carrier vessel id.
 */
namespace IxdeTec.Ship.Application.Services.NetworkControl;

public class NetworkControlListGatewaysResponseDto
{
    public string GatewayIp { get; set; }
    public string GatewayMacAddress { get; set; }
    public bool Approved { get; set; }
    public double CarrierVesselId { get; set; }
    public string Name { get; set; }
}
