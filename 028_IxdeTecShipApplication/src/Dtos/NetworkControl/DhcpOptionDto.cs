/*
 * Holds one DHCP option value, keyed by the id of its option type.
 */
namespace IxdeTec.Ship.Application.Dtos.NetworkControl;

public class DhcpOptionDto
{
    public long Id { get; set; }
    public long OptionTypeId { get; set; }
    public string Value { get; set; }
}
