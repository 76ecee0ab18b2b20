/*
 * Holds the fields shared by firewall rule creation and reading: priority, source computer,
 * optional group, service and carrier links, and the destination addresses.
 */
namespace IxdeTec.Ship.Application.Dtos.NetworkControl.Firewall;

public class BaseFirewallDto
{
    /// <summary>
    /// 1 for biggest priority, 5 for smallest
    /// </summary>
    public FirewallPriority Priority { get; set; }

    public string? Description { get; set; }

    public string SourceComputer { get; set; }

    public long? AccountGroupId { get; set; }

    public long? ServiceId { get; set; }

    public long? CarrierId { get; set; }

    public long? CarrierVesselId { get; set; }

    public IEnumerable<FirewallDestinationAddressDto> Addresses { get; set; }
}
