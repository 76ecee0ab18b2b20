/*
 * Holds one account queued for provisioning, with its directory state timestamps and an optional
 * link to the configuration that governs it.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using BranoLin.Client.Common.Entities;

namespace BranoLin.Client.Worker.Service.Db.Entities;

public class AccountToBeProvisionedEntity : BaseAuditableEntity
{
    /// <summary>
    /// Id of the account on the lanvotec, separate from the local key.
    /// </summary>
    public required long CsId { get; set; }
    public required string Email { get; set; }
    public required string ProvisioningPassword { get; set; }
    public string? Rank { get; set; }
    public required string Name { get; set; }
    public required bool HasHire { get; set; }
    public required bool IsStationary { get; set; }
    /// <summary>
    /// These three collections are stored as JSON text, one column each, through the value
    /// converters in the entity configuration.
    /// </summary>
    public required long[] GroupIds { get; set; }
    public string[] AssignedSecurityGroups { get; set; } = [];
    public required Dictionary<string, string> UserFields { get; set; }
    public DateTimeOffset? MovedToInactiveDirectoryEntryAt { get; set; }
    public DateTimeOffset? DeprovisionedAt { get; set; }
    /// <summary>
    /// Set to null when the linked configuration is deleted; the account row itself stays.
    /// </summary>
    public Guid? ConfigurationId { get; set; }
    public AdProvisioningConfigurationEntity? Configuration { get; set; }
}
