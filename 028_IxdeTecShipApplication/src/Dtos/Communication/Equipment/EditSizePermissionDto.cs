/*
 * Pairs a permission id with receive and send limits stored as longs; nothing here bounds them.
 */
namespace IxdeTec.Ship.Application.Dtos.Communication.Equipment;
public class EditSizePermissionDto
{
    public long PermissionId { get; set; }
    public long Receive { get; set; }
    public long Send { get; set; }
}
