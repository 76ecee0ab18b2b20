/*
 * Requires both the audience URI and the single sign-on URI to be absolute http or https URLs,
 * using the shared string extension.
 */
using FluentValidation;
using Dorrano.Identity.Shared.Extensions;

namespace Dorrano.Identity.Shared.Validators;
public class SamlBasicInfoDtoValidator : AbstractValidator<Dtos.SamlBasicInfoDto>
{
    public SamlBasicInfoDtoValidator()
    {
        RuleFor(dto => dto.AudienceUri)
            .Must(uri => uri.IsValidUrl());

        RuleFor(dto => dto.SingleSignOnUri)
            .Must(uri => uri.IsValidUrl());
    }
}
