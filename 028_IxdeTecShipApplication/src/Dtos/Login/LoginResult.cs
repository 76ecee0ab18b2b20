/*
 * None of the values is set explicitly, so each is its position, from Success as 0 to
 * AccountLockedOut as 11. Inserting a member renumbers every member after it.
 */
namespace IxdeTec.Ship.Application.Dtos.Login;

/// <summary>The outcome of a sign-in (LoginQuery).</summary>
public enum LoginResult
{
    Success,
    ResetPassword,
    UserNotExistsInCurrentShip,
    InvalidRoles,
    InvalidGroup,
    InvalidEmailOrPassword,
    InvalidCredentials,
    ForceChangePassword,
    EmailNotValidated,
    DirectLoginQueryDisabledForThisShip,
    DirectLoginForbidden,
    AccountLockedOut
}
