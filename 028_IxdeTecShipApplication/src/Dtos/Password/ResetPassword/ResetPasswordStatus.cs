namespace IxdeTec.Ship.Application.Dtos.Password.ResetPassword;

public enum ResetPasswordStatus
{
}
