/*
 * Validates a SAML app creation request by passing the SAML URIs and the shared basic info to
 * their injected validators, adding no rules of its own.
 */
using FluentValidation;
using Dorrano.Identity.Shared.Dtos;

namespace Dorrano.Identity.Shared.Validators;
public class CreateSamlAppIntegrationRequestDtoValidator : AbstractValidator<CreateSamlAppIntegrationRequestDto>
{
    public CreateSamlAppIntegrationRequestDtoValidator(
        IValidator<AppIntegrationBasicInfoDto> baseValidator,
        IValidator<SamlBasicInfoDto> samlBasicInfoValidator)
    {
        RuleFor(dto => dto.SamlBasicInfoDto)
            .SetValidator(samlBasicInfoValidator);

        RuleFor(dto => dto.AppIntegrationBasicInfoDto)
            .SetValidator(baseValidator);
    }
}
