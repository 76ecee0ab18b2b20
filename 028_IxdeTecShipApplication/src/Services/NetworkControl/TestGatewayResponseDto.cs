/*
 * Plain data holder for a gateway test lock: gateway IP, lock flag, protocol, and destination IP
 * and port.
 */
using System.Net.Sockets;

namespace IxdeTec.Ship.Application.Services.NetworkControl;

public class TestGatewayResponseDto
{
    public string GatewayIp { get; set; }
    public bool IsLocked { get; set; }
    public ProtocolType Protocol { get; set; }
    public string DestinationIp { get; set; }
    public uint DestinationPort { get; set; }
}
