/*
 * Adds read-side details (configuration id, carrier name, modem type and ship id) on top of all
 * the edit and create members.
 */
namespace IxdeTec.Ship.Application.Dtos.Communication.Equipment;
public class EquipmentDetailedDto : EditEquipmentDto
{
    public long ConfigurationId { get; set; }
    public string CarrierName { get; set; } = null!;
    public string ModemType { get; set; } = null!;
    public long ShipId { get; set; }
}
