/*
 * Records that describe Active Directory provisioning: connection settings, OU settings and
 * rank-to-security-group mappings are combined in AdProvisioningDto. UpsertAdProvisioningDto wraps
 * that with a Guid target list and per-org-unit overrides. Each override inherits Id and OrgUnitId
 * from the base record and carries its own connection settings.
 */
using System.Diagnostics.CodeAnalysis;

namespace Dorrano.Identity.Shared.Dtos;

public record BaseOrgUnitConfigOverrideDto
{
    /// <summary>
    /// Not required, unlike OrgUnitId, so it is Guid.Empty when omitted.
    /// </summary>
    public Guid Id { get; set; }

    public required Guid OrgUnitId { get; set; }
};

public record AdProvisioningOrgUnitOverrideDto : BaseOrgUnitConfigOverrideDto
{
    public required AdProvisioningConnectionSettingsDto ConnectionSettingsDto { get; set; }
};

public record AdProvisioningConnectionSettingsDto
{
    /// <summary>
    /// All four connection fields are nullable and optional.
    /// </summary>
    public string? Host { get; set; }

    public string? Domain { get; set; }

    public string? Username { get; set; }

    public string? Password { get; set; }
};

public record AdProvisioningOuSettingsDto
{
    public required string OuPath { get; set; }

    public required bool MoveToInactiveOuEnabled { get; set; }

    public string? InactiveOuPath { get; set; }

    public bool DeleteFromInactiveOuEnabled { get; set; }

    public int InactiveOuPathRetentionDays { get; set; }

    /// <summary>
    /// Initializer makes this true unless set explicitly.
    /// </summary>
    public bool DisableDeprovisionedUsers { get; set; } = true;
};

public record RankSecurityGroupMappingDto
{
    public required string Rank { get; set; }

    public required string SecurityGroupCn { get; set; }
};

public record AdProvisioningDto
{
    public required string Name { get; set; }

    public required long[] AccountGroupIds { get; set; }

    public required AdProvisioningConnectionSettingsDto ConnectionSettingsDto { get; set; }

    public required AdProvisioningOuSettingsDto OuSettingsDto { get; set; }

    /// <summary>
    /// Defaults to an empty array, so no mappings gives empty rather than null.
    /// </summary>
    public RankSecurityGroupMappingDto[] RankSecurityGroupMappings { get; set; } = [];
};

public record UpsertAdProvisioningDto
{
    public required AdProvisioningDto AdProvisioningDto { get; set; }

    public required Guid[] Targets { get; set; }

    /// <summary>
    /// Empty by default, not null.
    /// </summary>
    public IEnumerable<AdProvisioningOrgUnitOverrideDto> OrgUnitOverrides { get; set; } = [];
};
