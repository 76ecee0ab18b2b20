namespace BranoLin.Client.Domain;

/// <summary>
/// The ship's password rules (adapted from GetAccountPasswordPolicyReply).
/// </summary>
public class PasswordPolicy
{
    public int MinPasswordLength { get; set; }
    public int CapitalLettersNumber { get; set; }
    public int NumbersNumber { get; set; }
    public int SpecialCharactersNumber { get; set; }
    public string PasswordRegex { get; set; }
}
