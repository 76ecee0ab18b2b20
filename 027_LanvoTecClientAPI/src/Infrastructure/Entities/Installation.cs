/*
 * Describes this installation: its Identity key, password, name, blob storage location,
 * operating-system details, a key pair, and flags for whether the public key reached the server
 * and whether the runtime was reported. The constructor starts both collections empty, so Services
 * and RotatingKeys are never null on a freshly built object and callers can add to them without a
 * null check.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace LanvoTec.Client.API.Infrastructure.Entities;

public class Installation
{
    public Installation()
    {
        Services = new List<ServiceVersion>();
        RotatingKeys = new List<RotatingKey>();
    }

    [Key]
    public string Identity { get; set; }
    public string Password { get; set; }
    public string Name { get; set; }
    public string BlobStorageLocation { get; set; }
    public string OsType { get; set; }
    public string OsDescription { get; set; }
    public string OsArch { get; set; }
    public string OsProductName { get; set; }
    public string PrivateKey { get; set; }
    public string PublicKey { get; set; }
    public bool PublicKeySentToServer { get; set; }
    public bool RuntimeReported { get; set; }
    public Guid InstallationId { get; set; }

    public virtual ICollection<ServiceVersion> Services { get; set; }
    public virtual ICollection<RotatingKey> RotatingKeys { get; set; }
}
