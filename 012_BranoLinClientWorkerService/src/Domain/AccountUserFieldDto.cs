namespace BranoLin.Client.Worker.Service.Domain;
/// <summary>
/// User field data transfer object to keep track user fields in
/// </summary>
public record AccountUserFieldDto
{
    /// <summary>
    /// Lanvotec Id
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Email address of the account
    /// </summary>
    public required string Email { get; set; }

    /// <summary>
    /// Rank of the account
    /// </summary>
    public required string Rank { get; set; }

    /// <summary>
    /// Name of the account
    /// </summary>
    public required string Name { get; set; }

    /// <summary>
    /// Password given in onboarding/invitation
    /// </summary>
    public string? Password { get; set; }

    /// <summary>
    /// Known user fields we provide to AD as attributes
    /// </summary>
    public Dictionary<string, string> UserFields { get; set; } = new Dictionary<string, string>();

    /// <summary>
    /// Get user field value
    /// </summary>
    public string? GetUserFieldValue(string key)
    {
        // A missing key leaves value null, so absent fields come back as null rather than
        // throwing.
        UserFields.TryGetValue(key, out var value);
        return value;
    }
}

/// <summary>
/// Known fields we want to check against AD to detect change in info
/// </summary>
public class AccountFieldTypes
{
    /// <summary>
    /// Keys are case-sensitive strings matched against UserFields, so the casing here must match
    /// what is stored, e.g. "businessPhone" not "businessphone".
    /// </summary>
    public const string Email = "email";
    public const string Name = "name";
    public const string Phone = "phone";
    public const string BusinessPhone = "businessPhone";
    public const string BusinessCellPhone = "businessCellPhone";
    public const string Company = "company";
    public const string Position = "position";
    public const string Department = "department";
    /// <summary>
    /// Kept in this casing because lookups use these exact strings.
    /// </summary>
    public const string Personalemail = "personalemail";
    public const string Firstname = "firstname";
    public const string Lastname = "lastname";
    public const string BusinessUnit = "businessUnit";
}
