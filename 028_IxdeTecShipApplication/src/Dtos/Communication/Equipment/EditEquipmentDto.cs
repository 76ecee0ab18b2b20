/*
 * Extends the create settings with the identifiers an edit needs and a list of per-permission size
 * limits.
 */
namespace IxdeTec.Ship.Application.Dtos.Communication.Equipment;
public class EditEquipmentDto : CreateEquipmentDto
{
    public long EquipmentId { get; set; }
    public long ModemVesselId { get; set; }
    public IEnumerable<EditSizePermissionDto> EditSizePermission { get; set; } = null!;
}
