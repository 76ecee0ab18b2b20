/*
 * Holds a DHCP server's full settings: address range, netmask, lease time, and its option and
 * lease lists, unlike DhcpServerDto, which only counts leases.
 */
namespace IxdeTec.Ship.Application.Dtos.NetworkControl;

public class DhcpServerSettingDto
{
    public long Id { get; set; }
    public string? Ip { get; set; }
    public bool Active { get; set; }
    public string RangeStart { get; set; }
    public string RangeEnd { get; set; }
    public string Netmask { get; set; }
    public long LeaseTime { get; set; }
    public IEnumerable<DhcpOptionDto> Options { get; set; }
    public IEnumerable<DhcpLeaseDto> Leases { get; set; }
}
