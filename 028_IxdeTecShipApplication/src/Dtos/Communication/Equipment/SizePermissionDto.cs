/*
 * Adds display fields (group name, account count and method) to the permission id and its size
 * limits.
 */
namespace IxdeTec.Ship.Application.Dtos.Communication.Equipment;
public class SizePermissionDto : EditSizePermissionDto
{
    public string AccountGroupName { get; set; } = null!;
    public long Accounts { get; set; }
    public string Method { get; set; } = null!;
}
