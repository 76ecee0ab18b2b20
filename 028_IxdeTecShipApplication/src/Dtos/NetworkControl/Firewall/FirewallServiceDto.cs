/*
 * Describes a firewall service by its name, optional ports and protocol, with a nullable id.
 */
namespace IxdeTec.Ship.Application.Dtos.NetworkControl.Firewall;

public class FirewallServiceDto
{
    public long? Id { get; set; }
    public string name { get; set; }
    public string? Ports { get; set; }
    public Protocol Protocol { get; set; }
}
