/*
 * Record pairing an account id with the account's name and email address.
 */
namespace IxdeTec.Ship.Application.Dtos.Account;

public record AccountRoleDomain
{
    public long AccountId { get; set; }
    public string Name { get; set; }
    public string Email { get; set; }
}
