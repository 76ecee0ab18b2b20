/*
 * Validates an OIDC general-settings update: the OIDC part goes to the injected validator, while
 * app name and logo id are checked inline with the basic-info rules, without access assignment.
 */
using FluentValidation;
using Dorrano.Identity.Shared.Dtos;

namespace Dorrano.Identity.Shared.Validators;
public class ModifyOidcAppGeneralSettingsRequestDtoValidator : AbstractValidator<ModifyOidcAppGeneralSettingsRequestDto>
{
    public ModifyOidcAppGeneralSettingsRequestDtoValidator(IValidator<OidcBasicInfoDto> oidcBasicInfoDtoValidator)
    {
        RuleFor(dto => dto.OidcBasicInfoDto)
            .SetValidator(oidcBasicInfoDtoValidator);

        RuleFor(dto => dto.AppName)
            .NotEmpty();

        RuleFor(dto => dto.AppLogoImageId)
            .NotEmpty()
                .When(dto => dto.AppLogoImageId is not null);
    }
}
