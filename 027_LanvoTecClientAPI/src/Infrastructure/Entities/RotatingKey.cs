/*
 * A key pair belonging to one Installation, with its type, creation time, and flags for whether
 * the public key was sent and whether it is the previous key.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace LanvoTec.Client.API.Infrastructure.Entities;

public class RotatingKey
{
    [Key]
    public Guid Id { get; set; }
    public Installation Installation { get; set; }
    public string PrivateKey { get; set; }
    public string PublicKey { get; set; }
    public RotatingKeyType Type { get; set; }
    public bool PublicKeySentToServer { get; set; }
    public bool IsPreviousRotatingKey { get; set; }
    public DateTime CreatedAt { get; set; }
}
