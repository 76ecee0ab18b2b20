/*
 * Reports whether a password matched, with creator account details and a flag for app-password
 * use.
 */
namespace IxdeTec.Ship.Application.Dtos.Login;

public record ValidateCredentialsResult
{
    public bool PasswordMatch { get; init; }
    public long CreatorAccountId { get; init; }
    public string CreatorAccountEmail { get; init; } = null!;
    public bool IsAppPassword { get; init; }

    /// <summary>
    /// Lets a bare bool stand in for a result: only PasswordMatch is set, so the id is 0, the email
    /// is null and IsAppPassword is false.
    /// </summary>
    public static implicit operator ValidateCredentialsResult(bool success)
    {
        return new ValidateCredentialsResult { PasswordMatch = success };
    }
}
