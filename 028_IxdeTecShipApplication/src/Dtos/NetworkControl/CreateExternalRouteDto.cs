/*
 * Holds the input for creating an external route tied to a carrier vessel; ExternalRouteDto
 * extends it with an id, display names and a priority.
 */
namespace IxdeTec.Ship.Application.Dtos.NetworkControl;

public class CreateExternalRouteDto
{
    public long CarrierVesselId { get; set; }
    public long? DnsFilterId { get; set; }
    public string? AdapterIp { get; set; }
    public string Source { get; set; }
    public string Destination { get; set; }
    public string? DnsServer { get; set; }
    public bool Nat { get; set; }
    public int? Mtu { get; set; }
    public int? Timeout { get; set; }
}
