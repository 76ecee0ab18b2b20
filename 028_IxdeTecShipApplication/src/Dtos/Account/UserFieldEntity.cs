/*
 * Record holding one named field and its value for an account; both strings may be null.
 */
namespace IxdeTec.Ship.Application.Dtos.Account;

public record UserFieldEntity
{
    public long AccountId { get; set; }
    public string? UserFieldName { get; set; }
    public string? UserFieldValue { get; set; }
}
