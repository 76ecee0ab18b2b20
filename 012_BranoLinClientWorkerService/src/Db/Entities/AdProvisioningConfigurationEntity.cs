/*
 * Stores a named provisioning configuration. It holds the account groups it targets, the OU and
 * connection settings kept as owned columns of the same row, the rank-to-security-group mappings,
 * and the accounts linked to it.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using BranoLin.Client.Common.Entities;
using Dorrano.Identity.Shared.Dtos;

namespace BranoLin.Client.Worker.Service.Db.Entities;

public class AdProvisioningConfigurationEntity : BaseAuditableEntity
{
    public required string Name { get; set; }
    public required long[] AccountGroupIds { get; set; }
    public required AdProvisioningOuSettingsDto OuSettings { get; set; }
    public required AdProvisioningConnectionSettingsDto ConnectionSettings { get; set; }
    public RankSecurityGroupMappingDto[] RankSecurityGroupMappings { get; set; } = [];

    public ICollection<AccountToBeProvisionedEntity> Accounts { get; set; } = new List<AccountToBeProvisionedEntity>();
}
