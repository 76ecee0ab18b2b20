/*
 * Body for creating a SAML app integration. It pairs the shared name, logo, audit and access
 * settings with SAML details, and both parts are required.
 */
namespace Dorrano.Identity.Shared.Dtos;

#region

using System.Diagnostics.CodeAnalysis;

#endregion

[SuppressMessage("Style", "IDE0079:Remove unnecessary suppression")]
[SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]
public record CreateSamlAppIntegrationRequestDto
{
    public required AppIntegrationBasicInfoDto AppIntegrationBasicInfoDto { get; set; }

    public required SamlBasicInfoDto SamlBasicInfoDto { get; set; }
}
