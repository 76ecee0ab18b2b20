namespace IxdeTec.Ship.Application.Dtos.Login;

public record LoginDto
{
    /// <summary>E-mail address or alias.</summary>
    public string Username { get; init; } = null!;
    public string Password { get; init; } = null!;
    public bool RememberMe { get; init; }
    /// <summary>When set, an account that must change its password is not signed in.</summary>
    public bool CheckChangePassword { get; init; }
}
