/*
 * Holds the input for creating an internal route, with NAT and block flags; InternalRouteDto adds
 * an id and a priority.
 */
namespace IxdeTec.Ship.Application.Dtos.NetworkControl;

public class CreateInternalRouteDto
{
    public string? AdapterIp { get; set; }
    public string? Source { get; set; }
    public string Destination { get; set; }
    public bool Nat { get; set; }
    public bool Block { get; set; }
    public string Description { get; set; }
}
