/*
 * Validates an OIDC app creation request by passing its two parts to injected validators: the OIDC
 * settings, and the shared basic info including access assignment.
 */
using FluentValidation;
using Dorrano.Identity.Shared.Dtos;

namespace Dorrano.Identity.Shared.Validators;
public class CreateOidcAppIntegrationRequestDtoValidator : AbstractValidator<CreateOidcAppIntegrationRequestDto>
{
    public CreateOidcAppIntegrationRequestDtoValidator(
        IValidator<AppIntegrationBasicInfoDto> baseValidator, 
        IValidator<OidcBasicInfoDto> oidcBasicInfoValidator)
    {
        RuleFor(dto => dto.OidcBasicInfoDto)
            .SetValidator(oidcBasicInfoValidator);

        RuleFor(dto => dto.AppIntegrationBasicInfoDto)
            .SetValidator(baseValidator);
    }
}
