using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace Dorrano.Identity.Shared.Dtos{public record GetAppIntegrationResultDto{public required Guid Id{get;set;}public required AppIntegrationBasicInfoDto AppIntegrationBasicInfoDto{get;set;}public OidcBasicInfoDto OidcBasicInfoDto{get;set;}public SamlBasicInfoDto SamlBasicInfoDto{get;set;}public AdProvisioningDto AdProvisioningDto{get;set;}[JsonConverter(typeof(JsonStringEnumConverter))]public required HostingType HostingType{get;set;}public Guid[] Targets{get;set;}public IEnumerable<AdProvisioningOrgUnitOverrideDto> AdProvisioningOrgUnitOverrides{get;set;}}}
