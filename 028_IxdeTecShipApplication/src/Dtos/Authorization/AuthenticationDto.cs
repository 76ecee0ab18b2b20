/*
 * Holds the id and email of the account that created an app password; either may be null.
 */
namespace IxdeTec.Ship.Application.Dtos.Authorization;

public class AuthenticationDto
{
    public long? AppPasswordCreatorAccountId { get; set; }
    public string? AppPasswordCreatorAccountEmail { get; set; }
}
