namespace IxdeTec.Ship.Application.Dtos.NetworkControl.Gateway;

public class EditNCGatewayDto
{
    /// <summary>
    /// Carrier Vessel / Network Id
    /// </summary>
    public double CarrierVesselId { get; set; }

    /// <summary>
    /// Flag that determines whether the Gateway may be used for internet traffic.
    /// If false and gateway is currently online, changing will bring down the gateway and route the traffic to another one
    /// </summary>
    public bool Approved { get; set; }

    /// <summary>
    /// OverrideDuration is null when no override length is given; it pairs with OverrideExpiration
    /// on the gateway.
    /// </summary>
    public int? OverrideDuration { get; set; }

    /// <summary>
    /// Flag that determines whether the Gateway is Force-changed to the Online/Offline state, even if it's currently off/on.
    /// Only used if "Active" flag is false.
    /// </summary>
    public bool? Overridden { get; set; }
}
