/*
 * Modem settings tied to a carrier through CarrierId: the modem type, IP host and port, and a
 * timeout.
 */
namespace IxdeTec.Ship.Application.Dtos.Carrier;

public class ModemDto
{
    public long Id { get; set; }
    public long CarrierId { get; set; }
    public string? ModemType { get; set; }
    public string? IpHost { get; set; }
    public int IpPort { get; set; }
    public int Timeout { get; set; }
}
