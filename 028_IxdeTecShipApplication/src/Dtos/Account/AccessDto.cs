/*
 * Carries one permission, an optional function name and the permission level granted for it.
 */
namespace IxdeTec.Ship.Application.Dtos.Account;

public class AccessDto
{
    public Permission Permission { get; set; }
    public string? Function { get; set; }
    public PermissionLevel Access { get; set; }
}
