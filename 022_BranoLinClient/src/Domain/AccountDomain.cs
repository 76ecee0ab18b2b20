namespace BranoLin.Client.Domain;

/// <summary>
/// The signed-in account as the login pages keep it between steps (adapted from the Ship API's
/// AccountDetails; only what fits in the setup cookie).
/// </summary>
public class AccountDomain
{
    public long Id { get; set; }
    public string Email { get; set; }
    public string Name { get; set; }
    public bool RequiresHire { get; set; }
}
