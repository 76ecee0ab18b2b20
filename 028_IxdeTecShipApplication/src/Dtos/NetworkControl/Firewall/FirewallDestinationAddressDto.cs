/*
 * Points a rule at a destination through a nullable address id and a nullable destination string.
 */
namespace IxdeTec.Ship.Application.Dtos.NetworkControl.Firewall;

public class FirewallDestinationAddressDto
{
    public long? AddressId { get; set; }
    public string? Destination { get; set; }
}
