/*
 * Carrier connection fields with the same names as their CarrierDto counterparts: TLS flag,
 * hostname, port, gateway IP and equipment IP.
 */
namespace IxdeTec.Ship.Application.Dtos.Carrier;

public class UpdateCarrierDto
{
    public bool TlsEnabled { get; set; }
    public string? Hostname { get; set; }
    public int Port { get; set; }
    public string? GatewayIp { get; set; }
    public string? EquipmentIp { get; set; }
}
