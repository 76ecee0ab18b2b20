/*
 * Carries only the email for which a password reset is requested.
 */
namespace IxdeTec.Ship.Application.Dtos.Password.ResetPassword;

public class RequestResetPasswordDto
{
    public string Email { get; set; }
}
