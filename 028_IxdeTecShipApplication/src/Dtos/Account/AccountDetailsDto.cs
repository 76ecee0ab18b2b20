/*
 * Account details record plus a group class with an id and a name, used to describe an account's
 * groups.
 */
using System.Collections.Generic;

namespace IxdeTec.Ship.Application.Dtos.Account;

public record AccountDetailsDto
{
    public long Id { get; set; }
    public string? Email { get; set; }
    public string? Rank { get; set; }
    public string? Name { get; set; }
    public bool IsStationary { get; set; }
    public bool HasHire { get; set; }
    public bool ForceChangePassword { get; set; }
    public bool CannotChangePassword { get; set; }
    public string? ProvisioningPassword { get; set; }
    /// <summary>
    /// Has no initializer, so it stays null until assigned, unlike UserFields, which starts as an
    /// empty dictionary.
    /// </summary>
    public IEnumerable<long> GroupIds { get; set;}
    public Dictionary<string, string> UserFields { get; set; } = new Dictionary<string, string>();
}

/// <summary>
/// A class rather than a record, so two instances compare by reference, not by value.
/// </summary>
public class UserGroupDto
{
    public long Id { get; set; }
    public string Name { get; set; }
}
