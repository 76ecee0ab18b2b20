/*
 * Pairs user info with its internet login record; both start null until assigned.
 */
using IxdeTec.Ship.Application.Dtos.Login;

namespace IxdeTec.Ship.Application.Dtos.Internet.Login;
public class SomeoneLoggedInDto
{
    public UserInfoDto UserInfo { get; set; } = null!;
    public InternetLoginDto LoginInfo { get; set; } = null!;
}
