/*
 * Names the account for which a role app password is generated.
 */
namespace IxdeTec.Ship.Application.Dtos.RoleAppPassword;

public record GenerateRoleAppPasswordRequest
{
    public long AccountId { get; set; }
}
