/*
 * Holds password rules: a minimum length, required counts of capitals, digits and symbols, and a
 * regex encoding them.
 */
namespace IxdeTec.Ship.Application.Dtos.PasswordPolicy;

public class PasswordPolicyDto
{
    public int MinPasswordLength { get; set; }
    public int CapitalLettersNumber { get; set; }
    public int NumbersNumber { get; set; }
    public int SpecialCharactersNumber { get; set; }
    public string PasswordRegex { get; set; }

    /// <summary>
    /// Each access returns a new instance; the {0} lookaheads demand nothing and .{8,} needs eight
    /// characters, so abcdefgh passes and abc fails.
    /// </summary>
    public static PasswordPolicyDto Default => new PasswordPolicyDto
    {
        MinPasswordLength = 8,
        CapitalLettersNumber = 0,
        NumbersNumber = 0,
        SpecialCharactersNumber = 0,
        PasswordRegex = @"^(?=(.*\p{Lu}){0})(?=(.*\d){0})(?=(.*[\p{P}\p{S}]){0}).{8,}$"
    };
}
