/*
 * Flat summary of one equipment entry, with a row status. It doesn't inherit from the create or
 * edit types, so shared members such as Priority and Disabled are declared again here and must be
 * kept in step by hand.
 */
namespace IxdeTec.Ship.Application.Dtos.Communication.Equipment;
public class EquipmentDto
{
    public long ConfigurationId { get; set; }
    public long EquipmentId { get; set; }
    public string? EquipmentIp { get; set; }
    public string CarrierName { get; set; } = null!;
    public string? Description { get; set; }
    public string ModemType { get; set; } = null!;
    public string? GatewayIp { get; set; }
    public string? IpHost { get; set; }
    public string? IpHostSecure { get; set; }
    public int? IpPort { get; set; }
    public int? IpPortSecure { get; set; }
    public int? Priority { get; set; }
    public int Timeout { get; set; }
    /// <summary>
    /// Skip is a plain int here but int? in CreateEquipmentDto, so a null from that shape needs a
    /// value chosen before it can be assigned.
    /// </summary>
    public int Skip { get; set; }
    public bool SchedulingAllowed { get; set; }
    public bool SecureActivated { get; set; }
    public bool Disabled { get; set; }
    public int EquipmentRowStatus { get; set; }

}
