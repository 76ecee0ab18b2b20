/*
 * Full carrier record that builds on the base record with priorities, LCR membership, TLS, host
 * and IP endpoints, a service type and three throttle rates in kbps.
 */
namespace IxdeTec.Ship.Application.Dtos.Carrier;

public record CarrierDto : BaseCarrierDto
{
    public int CarrierPriority { get; set; }
    /// <summary>
    /// Nullable, unlike CarrierPriority, so an unset value stays null instead of defaulting to
    /// zero.
    /// </summary>
    public int? Priority { get; set; }
    public bool PartOfLcr { get; set; }
    public bool TlsEnabled { get; set; }
    public string? Hostname { get; set; }
    public int Port { get; set; }
    public string? GatewayIp { get; set; }
    public string? EquipmentIp { get; set; }
    public CarrierServiceType ServiceType { get; set; }
    public long ThrottleLowKbps { get; set; }
    public long ThrottleMediumKbps { get; set; }
    public long ThrottleHighKbps { get; set; }
}
