/*
 * Records a password reset request: who asked and when, who approved it and when, and its status.
 */
namespace IxdeTec.Ship.Application.Dtos.Password.ResetPassword;

public class ResetPasswordDto
{
    public long Id { get; set; }
    public string Username { get; set; }
    public string Approver { get; set; }
    public DateTime ApproverTime { get; set; }
    public DateTime RequestTime { get; set; }
    public ResetPasswordStatus Status { get; set; }
}
