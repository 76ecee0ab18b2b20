/*
 * Builds and reads claim sets for signed-in accounts. The two GetClaimsFromUser overloads return
 * new claim lists built from AccountDomain values, and the second overload adds an origin subject
 * and email taken from a second account. SetAccountClaims writes the full set onto an existing
 * identity in place and returns that identity for chaining. GetClaimValue reads one claim back
 * from an authentication result.
 */
using System.Globalization;
using System.Security.Claims;
using Access.Client.Shared;
using BranoLin.Client.Domain;
using Microsoft.AspNetCore.Authentication;
using OpenIddict.Abstractions;

namespace BranoLin.Client.Utils;

public static class ClaimHelper
{
    public static IEnumerable<Claim> GetClaimsFromUser(AccountDomain user)
    {
        return
        [
            new Claim(OpenIddictConstants.Claims.Subject, user.Id.ToString()),
            new Claim(OpenIddictConstants.Claims.Email, user.Email),
            new Claim(OpenIddictConstants.Claims.Name, user.Name), 
        ];
    }
    
    public static IEnumerable<Claim> GetClaimsFromUser(AccountDomain user, AccountDomain originUser)
    {
        var claims = new List<Claim>();
        claims.AddRange(GetClaimsFromUser(user));
        claims.Add(new Claim(AccessClientClaims.OriginSub, originUser.Id.ToString()));
        claims.Add(new Claim(AccessClientClaims.OriginEmail, originUser.Email));
        // The spread copies the list into a new collection in this order: subject, email, name,
        // origin sub, origin email.
        return [.. claims];
    }

    public static ClaimsIdentity SetAccountClaims(this ClaimsIdentity identity, AccountDetails user, string sessionId, string originSub, string originEmail)
    {
        // The subject is formatted with the invariant culture, so the id string does not depend on
        // the server's culture settings.
        identity
            .SetClaim(OpenIddictConstants.Claims.Subject, user.Id.ToString(CultureInfo.InvariantCulture))
            .SetClaim(OpenIddictConstants.Claims.Email, user.Email)
            .SetClaim(OpenIddictConstants.Claims.Name, user.Name)
            .SetClaim(AccessClientClaims.SessionId, sessionId)
            .SetClaim(AccessClientClaims.Rank, user.Rank ?? string.Empty)
            .SetClaim(AccessClientClaims.OriginSub, originSub)
            .SetClaim(AccessClientClaims.OriginEmail, originEmail);

        return identity;
    }
    
    public static string GetClaimValue(AuthenticateResult result, string claimType)
    {
        // Takes the first claim of the requested type. For example, a null principal or a
        // principal with no "email" claim yields an empty string, never null.
        var claim = result.Principal?.Claims
            .FirstOrDefault(x => x.Type == claimType)?.Value;

        return claim ?? string.Empty;
    }
}
