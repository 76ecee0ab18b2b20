/*
 * Extends the login user record with a hire-approval flag, a stationary flag and webmail access
 * details.
 */
using IxdeTec.Ship.Application.Dtos.Login;

namespace IxdeTec.Ship.Application.Dtos.Account;

public record AccountInfoDto : UserDto
{
    public bool ApproveHire { get; set; }
    public bool IsStationary { get; set; }
    public WebmailAccess WebmailAccess { get; set; }
}
