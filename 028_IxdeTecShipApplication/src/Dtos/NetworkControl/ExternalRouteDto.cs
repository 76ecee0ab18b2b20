/*
 * Extends the external route creation fields with the stored id, display names and priority.
 */
namespace IxdeTec.Ship.Application.Dtos.NetworkControl;

public class ExternalRouteDto : CreateExternalRouteDto
{
    public long Id { get; set; }
    public string? CarrierName { get; set; }
    public string? DnsFilter { get; set; }
    public int Priority { get; set; }
}
