using System.Globalization;
using System.Security.Claims;
using BranoLin.Client.Domain;
using Microsoft.AspNetCore.Authentication;
using OpenIddict.Abstractions;

namespace BranoLin.Client.Extensions;

public static class HttpContextExtensions
{
    private const string InitialSetupScheme = "RoleInitialSetup";
    private const string RequiresHireClaim = "requires_hire";

    /// <summary>
    /// Keeps the account that passed the password check in the "RoleInitialSetup" cookie, so the
    /// later setup pages (password change, sign-on request, role choice) know who it is.
    /// </summary>
    public static Task StoreUserInfo(this HttpContext httpContext, AccountDomain account)
    {
        var identity = new ClaimsIdentity(InitialSetupScheme);
        identity.AddClaim(new Claim(OpenIddictConstants.Claims.Subject, account.Id.ToString(CultureInfo.InvariantCulture)));
        identity.AddClaim(new Claim(OpenIddictConstants.Claims.Email, account.Email ?? string.Empty));
        identity.AddClaim(new Claim(OpenIddictConstants.Claims.Name, account.Name ?? string.Empty));
        identity.AddClaim(new Claim(RequiresHireClaim, account.RequiresHire.ToString()));
        return httpContext.SignInAsync(InitialSetupScheme, new ClaimsPrincipal(identity));
    }

    /// <summary>The account kept by <see cref="StoreUserInfo"/>, or null when there is none.</summary>
    public static async Task<AccountDomain?> GetUserInfo(this HttpContext httpContext)
    {
        var result = await httpContext.AuthenticateAsync(InitialSetupScheme);
        var principal = result.Principal;
        if (!result.Succeeded || principal is null
            || !long.TryParse(principal.GetClaim(OpenIddictConstants.Claims.Subject), out var id))
        {
            return null;
        }

        return new AccountDomain
        {
            Id = id,
            Email = principal.GetClaim(OpenIddictConstants.Claims.Email),
            Name = principal.GetClaim(OpenIddictConstants.Claims.Name),
            RequiresHire = bool.TryParse(principal.GetClaim(RequiresHireClaim), out var requiresHire) && requiresHire,
        };
    }
}
