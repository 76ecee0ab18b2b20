/*
 * Describes one DHCP lease, mapping a MAC address to an IP and hostname, and flags whether it is
 * static.
 */
namespace IxdeTec.Ship.Application.Dtos.NetworkControl;

public class DhcpLeaseDto
{
    public long Id { get; set; }
    public string Hostname { get; set; }
    public bool IsStatic { get; set; }
    public string Mac { get; set; }
    public string Ip { get; set; }
    public string Description { get; set; }
}
