/*
 * Summarises a DHCP server by its address, its active state and a count of its leases.
 */
namespace IxdeTec.Ship.Application.Dtos.NetworkControl;

public class DhcpServerDto
{
    public long Id { get; set; }
    public string? Ip { get; set; }
    public bool Active { get; set; }
    public int Leases { get; set; }
}
