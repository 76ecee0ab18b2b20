/*
 * UserDto adds a numeric Id to the username and email it inherits from UserInfoDto.
 */
namespace IxdeTec.Ship.Application.Dtos.Login;

public record UserDto : UserInfoDto
{
    public long Id { get; init; }
}

public record UserInfoDto
{
    public string Username { get; init; } = null!;
    public string Email { get; init; } = null!;
}
