/*
 * Validates the shared app integration info: the app name is required, a logo id is optional but
 * must not be empty if given, and the nested access assignment is checked.
 */
using FluentValidation;

namespace Dorrano.Identity.Shared.Validators;
public class CreateAppIntegrationBasicInfoDtoValidator : AbstractValidator<Dtos.AppIntegrationBasicInfoDto>
{
    public CreateAppIntegrationBasicInfoDtoValidator(IValidator<Dtos.AccessAssignmentDto> accessAssignmentValidator)
    {
        RuleFor(dto => dto.AppName)
            .NotEmpty();

        RuleFor(dto => dto.AppLogoImageId)
            .NotEmpty()
                .When(dto => dto.AppLogoImageId is not null);

        RuleFor(dto => dto.AccessAssignment)
            .SetValidator(accessAssignmentValidator);
    }
}
