/*
 * Record holding two password strings plus optional app-password details and its creator; only
 * AppPasswordId has a setter, so it can change after construction.
 */
namespace IxdeTec.Ship.Application.Dtos.Login;

public record AuthenticationResult
{
    public string CryptedPassword { get; init; } = null!;
    public string Sha256Password { get; init; } = null!;
    public long AppPasswordId { get; set; }
    public string? AppPassword { get; init; }
    public long AppPasswordCreatorId { get; init; }
    public string? AppPasswordCreatorEmail { get; init; }
    public bool CreatorHasHire { get; init; }
}
