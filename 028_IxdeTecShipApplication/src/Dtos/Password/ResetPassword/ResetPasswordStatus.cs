namespace IxdeTec.Ship.Application.Dtos.Password.ResetPassword;

/// <summary>DV_RESETPASSWORD.RSP_STATUS; an approval or rejection stores its RespondAction.</summary>
public enum ResetPasswordStatus
{
    Pending = 0,
    Approved = 1,
    Rejected = 2
}
