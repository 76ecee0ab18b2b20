/*
 * Account record holding a numeric id and a required email address.
 */
namespace IxdeTec.Ship.Worker.Service.Entities.Account;

public record AccountEntity
{
    public long Id { get; set; }
    public required string Email { get; set; }
}
