namespace IxdeTec.Ship.Application.Dtos.Login;

public record LoginResponse
{
    public LoginResult LoginResult { get; init; }

    /// <summary>
    ///     Konto-ID des Schiff-App-Passwort-Initiators (nur gesetzt, falls ein Initiator gefunden wurde)
    /// </summary>
    public long? AppPasswordCreatorAccountId { get; init; }

    /// <summary>
    ///     E-Mail-Adresse des Schiff-App-Passwort-Initiators
    /// </summary>
    public string? AppPasswordCreatorAccountEmail { get; init; }

    /// <summary>
    /// The implicit conversion lets a bare LoginResult be returned as a LoginResponse; both creator
    /// fields then stay null.
    /// </summary>
    public static implicit operator LoginResponse(LoginResult loginResult)
    {
        return new LoginResponse
        {
            LoginResult = loginResult
        };
    }
}
