/*
 * Names a DHCP option type by id, which DhcpOptionDto.OptionTypeId refers to.
 */
namespace IxdeTec.Ship.Application.Dtos.NetworkControl;

public class DhcpOptionTypeDto
{
    public long Id { get; set; }
    public string Description { get; set; }
}
