/*
 * Validates OIDC client settings: at least one grant type, each from the known list, and every
 * sign-in and sign-out redirect URL an absolute http or https address.
 */
using FluentValidation;
using Dorrano.Identity.Shared.Extensions;

namespace Dorrano.Identity.Shared.Validators;
public class OidcBasicInfoDtoValidator : AbstractValidator<Dtos.OidcBasicInfoDto>
{
    static readonly string[] GrantTypes = new[] 
    { 
        "implicit",  
        "hybrid",  
        "authorization_code",  
        "client_credentials",  
        "password",  
        "refresh_token",
    };

    public OidcBasicInfoDtoValidator()
    {
        // Redirect URLs are required only when exactly one grant type is given and it is not
        // password; e.g. [authorization_code] with no URLs fails, while [password] or two grant
        // types pass.
        RuleFor(dto => dto.SignInRedirectUrls.Length)
            .GreaterThan(0)
                .When(x => x.GrantTypes.FirstOrDefault() != "password" && x.GrantTypes.Length == 1);

        RuleFor(dto => dto.GrantTypes.Length)
            .GreaterThan(0);

        RuleForEach(dto => dto.GrantTypes)
            .Must(grantType => GrantTypes.Contains(grantType))
                .WithMessage("Unknown grant type");

        RuleForEach(dto => dto.SignInRedirectUrls)
            .Must(url => url.IsValidUrl())
                .WithMessage("Each element must be valid URL");
        RuleForEach(dto => dto.SignOutRedirectUrls)
            .Must(url => url.IsValidUrl())
                .WithMessage("Each element must be valid URL");
    }
}
