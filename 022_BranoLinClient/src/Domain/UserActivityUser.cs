/*
 * An owned EF Core type stored as columns of its owner's table, named by Column attributes. It
 * holds the acting user and, optionally, the user it originated from.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace BranoLin.Client.Domain;

[Owned]
public class UserActivityUser
{
    [Column("UserId")]
    public long? Id { get; set; }
    [Column("UserEmail")]
    public required string Email { get; set; }
    [Column("OriginUserId")]
    public long? OriginId { get; set; }
    [Column("OriginUserEmail")]
    public string? OriginEmail { get; set; }
    [Column("IsPersonalLoginToStationaryAccount")]
    public bool IsPersonalLoginToStationaryAccount { get; set; }
}
