/*
 * Records describing one access client by id: application integration settings (basic integration
 * info, OIDC info, client secret) plus an AD provisioning section.
 */
using Dorrano.Identity.Shared.Dtos;

namespace BranoLin.Client.Common.Services;

public record AccessClientConfig
{
   public Guid Id { get; set; }
   public ApplicationConfiguration ApplicationConfiguration { get; set; }
   public AdProvisioningConfiguration AdProvisioningConfiguration { get; set; }
}

public record ApplicationConfiguration
{
   public AppIntegrationBasicInfoDto AppIntegrationBasicInfoDto { get; set; }
   public OidcBasicInfoDto OidcBasicInfoDto { get; set; }
   public string ClientSecret { get; set; }
}

public record AdProvisioningConfiguration
{
   /// <summary>
   /// Because this is `required`, any object initializer must set it, unlike the other properties
   /// here.
   /// </summary>
   public required AdProvisioningDto AdProvisioningDto { get; set; }
}
