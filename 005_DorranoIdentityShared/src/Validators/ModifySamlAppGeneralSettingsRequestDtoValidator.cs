/*
 * Validates a SAML general-settings update: the SAML URIs go to the injected validator, while app
 * name and logo id are checked inline with the basic-info rules, without access assignment.
 */
using FluentValidation;
using Dorrano.Identity.Shared.Dtos;

namespace Dorrano.Identity.Shared.Validators;
public class ModifySamlAppGeneralSettingsRequestDtoValidator : AbstractValidator<ModifySamlAppGeneralSettingsRequestDto>
{
    public ModifySamlAppGeneralSettingsRequestDtoValidator(IValidator<SamlBasicInfoDto> samlBasicInfoValidator)
    {
        RuleFor(dto => dto.SamlBasicInfoDto)
            .SetValidator(samlBasicInfoValidator);

        RuleFor(dto => dto.AppName)
            .NotEmpty();

        RuleFor(dto => dto.AppLogoImageId)
            .NotEmpty()
                .When(dto => dto.AppLogoImageId is not null);
    }
}
