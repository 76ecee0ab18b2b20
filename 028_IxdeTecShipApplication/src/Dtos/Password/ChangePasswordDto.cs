/*
 * Carries an email together with the old and the new password.
 */
namespace IxdeTec.Ship.Application.Dtos.Password;

public class ChangePasswordDto
{
    public string Email { get; set; }
    public string OldPassword { get; set; }
    public string NewPassword { get; set; }
}
