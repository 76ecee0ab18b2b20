using System.ComponentModel.DataAnnotations;

namespace BranoLin.Client.Domain;

/// <summary>A spent subject token id; the key makes a second insert of the same id fail.</summary>
public class UsedSubjectToken
{
    [Key]
    public string Key { get; set; }
    public DateTime ExpiresAt { get; set; }
}
