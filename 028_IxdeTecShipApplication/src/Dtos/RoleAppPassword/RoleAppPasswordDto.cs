/*
 * Describes an issued role app password: its creator and target accounts, its creation, update,
 * last-use and expiry times, all init-only, and last use may be null.
 */
namespace IxdeTec.Ship.Application.Dtos.RoleAppPassword;

public record RoleAppPasswordDto
{
    public long Id { get; init; }
    public long CreatorAccountId { get; init; }
    public string CreatorAccountName { get; init; }
    public string CreatorAccountEmail { get; init; }
    public long TargetAccountId { get; init; }
    public DateTime CreatedAt { get; init; }
    public DateTime LastUpdatedAt { get; init; }
    public DateTime? LastUsed { get; init; }
    public DateTime Expires { get; init; }
}
