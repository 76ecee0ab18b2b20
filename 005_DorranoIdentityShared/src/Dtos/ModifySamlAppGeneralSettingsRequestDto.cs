/*
 * SAML counterpart of the OIDC settings change. It has no audit flag and no access assignment;
 * name and SAML details are required.
 */
namespace Dorrano.Identity.Shared.Dtos;

#region

using System.Diagnostics.CodeAnalysis;

#endregion

[SuppressMessage("Style", "IDE0079:Remove unnecessary suppression")]
[SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]
public record ModifySamlAppGeneralSettingsRequestDto
{
    public required string AppName { get; set; }

    public Guid? AppLogoImageId { get; set; }

    public required SamlBasicInfoDto SamlBasicInfoDto { get; set; }
}
