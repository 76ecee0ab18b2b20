/*
 * Registers the FluentValidation validators for app-integration DTOs as scoped services, so the
 * composite validators can receive their child validators through constructor injection.
 */
using FluentValidation;
using Microsoft.Extensions.DependencyInjection;
using Dorrano.Identity.Shared.Validators;

namespace Dorrano.Identity.Shared.Extensions;
public static class ServiceCollectionExtensions
{
    public static void AddAppIntegrationDtoValidators(this IServiceCollection serviceCollection)
    {
        // The request validators take these IValidator<T> interfaces in their constructors, so the
        // access assignment, basic info, OIDC and SAML registrations must stay present or
        // resolving the composite validators fails.
        serviceCollection.AddScoped<IValidator<Dtos.AccessAssignmentDto>, AccessAssignmentDtoValidator>();
        serviceCollection.AddScoped<IValidator<Dtos.AppIntegrationBasicInfoDto>, CreateAppIntegrationBasicInfoDtoValidator>();
        serviceCollection.AddScoped<IValidator<Dtos.OidcBasicInfoDto>, OidcBasicInfoDtoValidator>();
        serviceCollection.AddScoped<IValidator<Dtos.SamlBasicInfoDto>, SamlBasicInfoDtoValidator>();
        serviceCollection.AddScoped<IValidator<Dtos.CreateOidcAppIntegrationRequestDto>, CreateOidcAppIntegrationRequestDtoValidator>();
        serviceCollection.AddScoped<IValidator<Dtos.ModifyOidcAppGeneralSettingsRequestDto>, ModifyOidcAppGeneralSettingsRequestDtoValidator>();
        serviceCollection.AddScoped<IValidator<Dtos.CreateSamlAppIntegrationRequestDto>, CreateSamlAppIntegrationRequestDtoValidator>();
        serviceCollection.AddScoped<IValidator<Dtos.ModifySamlAppGeneralSettingsRequestDto>, ModifySamlAppGeneralSettingsRequestDtoValidator>();
    }
}
