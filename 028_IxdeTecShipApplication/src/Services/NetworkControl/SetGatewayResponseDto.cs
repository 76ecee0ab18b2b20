/*
 * Plain data holder pairing a gateway IP with its approval flag.
 */
namespace IxdeTec.Ship.Application.Services.NetworkControl;

public class SetGatewayResponseDto
{
    public string GatewayIp { get; set; }
    public bool Approved { get; set; }
}
