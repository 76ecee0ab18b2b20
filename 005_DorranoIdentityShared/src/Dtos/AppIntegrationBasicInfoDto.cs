/*
 * Settings shared by both integration kinds. Name and access rule are required, the logo id may be
 * null, and audit defaults to false.
 */
namespace Dorrano.Identity.Shared.Dtos;

#region

using System.Diagnostics.CodeAnalysis;

#endregion

public record AppIntegrationBasicInfoDto
{
    public required string AppName { get; set; }

    public Guid? AppLogoImageId { get; set; }

    public bool UserActivityAuditEnabled { get; set; }

    public required AccessAssignmentDto AccessAssignment { get; set; }
}
