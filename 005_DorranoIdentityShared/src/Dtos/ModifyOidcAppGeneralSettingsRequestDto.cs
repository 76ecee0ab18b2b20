/*
 * Changes an OIDC integration's general settings. Name, logo and audit flag sit directly here with
 * the OIDC details nested, and no access assignment is carried, so access cannot change this way.
 */
namespace Dorrano.Identity.Shared.Dtos;

#region

using System.Diagnostics.CodeAnalysis;

#endregion

[SuppressMessage("Style", "IDE0079:Remove unnecessary suppression")]
[SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]
public record ModifyOidcAppGeneralSettingsRequestDto
{
    public required string AppName { get; set; }

    public Guid? AppLogoImageId { get; set; }

    public bool UserActivityAuditEnabled { get; set; }

    public required OidcBasicInfoDto OidcBasicInfoDto { get; set; }
}
