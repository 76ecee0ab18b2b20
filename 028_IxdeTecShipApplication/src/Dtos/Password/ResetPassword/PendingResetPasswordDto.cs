/*
 * Describes a pending password reset request by id, username and request time.
 */
namespace IxdeTec.Ship.Application.Dtos.Password.ResetPassword;

public class PendingResetPasswordDto
{
    public long Id { get; set; }
    public string Username { get; set; }
    public DateTime RequestTime { get; set; }
}
