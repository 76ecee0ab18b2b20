/*
 * Answers the OpenIddict authorization, token and end-session endpoints. Authorize and Exchange
 * look accounts up by email through FindAccount, build the token identity through CreateIdentity
 * (account claims, scopes, the scopes' resources, then per-claim destinations from
 * GetDestinations) and hand it to OpenIddict with SignIn. Refusals go out as Forbid, with OAuth
 * error properties from ErrorProperties. Each browser sign-in, password grant and token exchange
 * draws a new session id, while code and refresh grants keep the one in the token's principal.
 * Logout touches no OpenIddict state: it clears two cookie schemes and redirects.
 */
using System.Collections.Immutable;
using System.Security.Claims;
using Access.Client.Shared;
using BranoLin.Client.CrewAuth;
using BranoLin.Client.Utils;
using Grpc.Core;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc;
using OpenIddict.Abstractions;
using OpenIddict.Server.AspNetCore;
using static Access.Client.Shared.Account;
using static OpenIddict.Abstractions.OpenIddictConstants;

namespace BranoLin.Client.Controllers;

/// <summary>
/// The OpenIddict passthrough endpoints: authorization (the "Cookies" sign-in the login pages make),
/// token (authorization code, refresh token, password, client credentials and the Crew.Auth token
/// exchange) and end session. Consent is implicit for every client.
/// </summary>
public class AuthorizationController : Controller
{
    /// <summary>
    /// Account service client used for email lookups, password checks and role listings; its calls
    /// can throw RpcException.
    /// </summary>
    private readonly AccountClient _accountClient;
    private readonly IOpenIddictApplicationManager _applicationManager;
    /// <summary>
    /// Lists the resources of the granted scopes, which CreateIdentity and the client credentials
    /// branch set on each identity.
    /// </summary>
    private readonly IOpenIddictScopeManager _scopeManager;

    public AuthorizationController(
        AccountClient accountClient,
        IOpenIddictApplicationManager applicationManager,
        IOpenIddictScopeManager scopeManager)
    {
        _accountClient = accountClient;
        _applicationManager = applicationManager;
        _scopeManager = scopeManager;
    }

    /// <summary>
    /// Signs the user that the login cookie already knows into OpenIddict, which then sends the
    /// authorization response. The granted scopes are exactly the requested ones, with no consent
    /// step.
    /// </summary>
    [HttpGet("~/connect/authorize")]
    [HttpPost("~/connect/authorize")]
    [IgnoreAntiforgeryToken]
    public async Task<IActionResult> Authorize(CancellationToken cancellationToken)
    {
        // Null here means the request did not pass through the OpenIddict server pipeline. That
        // case is thrown as a server fault rather than answered with an OAuth error.
        var request = HttpContext.GetOpenIddictServerRequest()
            ?? throw new InvalidOperationException("The OpenID Connect request cannot be retrieved.");

        // Not signed in through the login pages yet: the cookie handler sends the browser to
        // /Account/Login with this request as its return URL.
        var result = await HttpContext.AuthenticateAsync(CookieAuthenticationDefaults.AuthenticationScheme);
        // prompt=login sends the user through the login pages again, even when the cookie is
        // valid.
        if (!result.Succeeded || request.HasPromptValue(PromptValues.Login))
        {
            // prompt=none allows no login UI, so the client gets login_required instead of a
            // redirect.
            if (request.HasPromptValue(PromptValues.None))
            {
                return Forbid(ErrorProperties(
                    Errors.LoginRequired, "The user is not logged in."), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
            }

            // The return URL is this endpoint's path with every parameter, read from the form for
            // form posts and from the query otherwise. A POSTed request is therefore replayed as a
            // GET after login.
            return Challenge(new AuthenticationProperties
            {
                RedirectUri = Request.PathBase + Request.Path + QueryString.Create(
                    Request.HasFormContentType ? Request.Form.ToList() : Request.Query.ToList())
            }, CookieAuthenticationDefaults.AuthenticationScheme);
        }

        // The cookie's email claim is the only link to the account. Without that claim,
        // FindAccount returns null and the request is refused the same way.
        var account = await FindAccount(result.Principal.GetClaim(Claims.Email), cancellationToken);
        if (account == null)
        {
            return Forbid(ErrorProperties(
                Errors.AccessDenied, "The signed-in account no longer exists."), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
        }

        // Origin claims are copied from the login cookie; CreateIdentity turns missing ones into
        // empty strings.
        var identity = await CreateIdentity(account, Guid.NewGuid().ToString(),
            result.Principal.GetClaim(AccessClientClaims.OriginSub),
            result.Principal.GetClaim(AccessClientClaims.OriginEmail),
            request.GetScopes(), cancellationToken);

        return SignIn(new ClaimsPrincipal(identity), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
    }

    [HttpPost("~/connect/token")]
    [IgnoreAntiforgeryToken]
    [Produces("application/json")]
    public async Task<IActionResult> Exchange(CancellationToken cancellationToken)
    {
        var request = HttpContext.GetOpenIddictServerRequest()
            ?? throw new InvalidOperationException("The OpenID Connect request cannot be retrieved.");

        if (request.IsAuthorizationCodeGrantType() || request.IsRefreshTokenGrantType())
        {
            // The principal of the code or refresh token: the account is read again so a removed
            // account gets no new tokens, the session and origin stay those of the first sign-in.
            var principal = (await HttpContext.AuthenticateAsync(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme)).Principal;
            // A failed authentication leaves the principal null, then the email null and then the
            // account null. That is why principal needs no further null check below.
            var account = await FindAccount(principal?.GetClaim(Claims.Email), cancellationToken);
            if (account == null)
            {
                return Forbid(ErrorProperties(
                    Errors.InvalidGrant, "The token is no longer valid."), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
            }

            // Scopes come from the token's principal, not from this request.
            var identity = await CreateIdentity(account, principal.GetClaim(AccessClientClaims.SessionId),
                principal.GetClaim(AccessClientClaims.OriginSub), principal.GetClaim(AccessClientClaims.OriginEmail),
                principal.GetScopes(), cancellationToken);
            return SignIn(new ClaimsPrincipal(identity), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
        }

        if (request.IsPasswordGrantType())
        {
            AccountDetails account;
            try
            {
                // A gRPC error and a reply without SuccessfulAuthenticationReply both leave
                // account null and end in the same invalid_grant.
                var reply = await _accountClient.AuthenticateAsync(new AuthenticationRequest
                {
                    Username = request.Username,
                    Password = request.Password
                }, cancellationToken: cancellationToken);
                account = reply.SuccessfulAuthenticationReply?.AccountDto;
            }
            catch (RpcException)
            {
                account = null;
            }

            if (account == null)
            {
                return Forbid(ErrorProperties(
                    Errors.InvalidGrant, "The username/password couple is invalid."), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
            }

            // Password grants carry no origin claims.
            var identity = await CreateIdentity(account, Guid.NewGuid().ToString(), null, null, request.GetScopes(), cancellationToken);
            return SignIn(new ClaimsPrincipal(identity), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
        }

        if (request.IsClientCredentialsGrantType())
        {
            // An unknown client id throws instead of producing an OAuth error.
            var application = await _applicationManager.FindByClientIdAsync(request.ClientId, cancellationToken)
                ?? throw new InvalidOperationException("The application cannot be found.");

            // This identity describes the client, not an account. The subject is the client id and
            // the name is its display name, with no account claims and no session id.
            var identity = new ClaimsIdentity(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme, Claims.Name, Claims.Role);
            identity.SetClaim(Claims.Subject, await _applicationManager.GetClientIdAsync(application, cancellationToken))
                .SetClaim(Claims.Name, await _applicationManager.GetDisplayNameAsync(application, cancellationToken));
            identity.SetScopes(request.GetScopes());
            // GetScopes reads back the scopes just set, so the resources follow the requested
            // scopes.
            identity.SetResources(await _scopeManager.ListResourcesAsync(identity.GetScopes(), cancellationToken).ToListAsync(cancellationToken));
            identity.SetDestinations(GetDestinations);
            return SignIn(new ClaimsPrincipal(identity), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
        }

        if (request.IsTokenExchangeGrantType())
        {
            // ValidateCrewVesselSubjectToken has checked the Crew.Auth token and its DPoP proof and
            // left the account id and the proof key's thumbprint.
            var principal = (await HttpContext.AuthenticateAsync(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme)).Principal;
            // A missing principal and a subject that TryParseId rejects both give invalid_grant.
            if (principal == null
                || !ValidateCrewVesselSubjectToken.TryParseId(principal.GetClaim(Claims.Subject), out var accountId))
            {
                return Forbid(ErrorProperties(
                    Errors.InvalidGrant, "The subject token is invalid."), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
            }

            // The account is found by id through its roles, which list the account itself.
            AccountDetails account = null;
            try
            {
                // The role entry whose AccountId equals the requested id supplies the email, and
                // FindAccount then loads the full account by that email.
                var roles = await _accountClient.GetAccountRolesAsync(new GetAccountRolesRequest { AccountId = accountId },
                    cancellationToken: cancellationToken);
                var self = roles.AccountRoles.FirstOrDefault(x => x.AccountId == accountId);
                if (self != null)
                {
                    account = await FindAccount(self.Email, cancellationToken);
                }
            }
            catch (RpcException)
            {
            }

            // Reached alike on any gRPC error, on a missing matching role entry and on an unknown
            // email.
            if (account == null)
            {
                return Forbid(ErrorProperties(
                    Errors.InvalidGrant, "The subject token's account does not exist."), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
            }

            // Each exchange gets a new session id and no origin claims.
            var identity = await CreateIdentity(account, Guid.NewGuid().ToString(), null, null, request.GetScopes(), cancellationToken);
            // The tokens stay bound to the DPoP key of the exchange.
            identity.SetClaim(ValidateCrewVesselSubjectToken.DpopJktClaim, principal.GetClaim(ValidateCrewVesselSubjectToken.DpopJktClaim));
            // This call is needed again because CreateIdentity set destinations before the DPoP
            // claim existed, so that claim had no destination yet.
            identity.SetDestinations(GetDestinations);
            return SignIn(new ClaimsPrincipal(identity), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
        }

        // Any grant type that OpenIddict lets through but no branch above handles ends in this
        // exception, not in an OAuth error.
        throw new InvalidOperationException("The specified grant type is not supported.");
    }

    /// <summary>
    /// End session. OpenIddict's own post-logout URI checks are skipped (Startup), so this only signs
    /// the browser out of the login cookies and goes back where the client asked.
    /// </summary>
    [HttpGet("~/connect/logout")]
    [HttpPost("~/connect/logout")]
    [HttpGet("~/connect/endsession")]
    [HttpPost("~/connect/endsession")]
    [IgnoreAntiforgeryToken]
    public async Task<IActionResult> Logout()
    {
        // Clears both the login cookie and the RoleInitialSetup cookie that holds the account
        // during setup, so an unfinished setup does not outlive the logout.
        await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
        await HttpContext.SignOutAsync("RoleInitialSetup");

        string redirectUri = Request.HasFormContentType
            ? Request.Form[Parameters.PostLogoutRedirectUri]
            : Request.Query[Parameters.PostLogoutRedirectUri];
        // With no post_logout_redirect_uri, the browser goes to this application's root.
        if (string.IsNullOrEmpty(redirectUri))
        {
            return LocalRedirect("~/");
        }

        string state = Request.HasFormContentType ? Request.Form[Parameters.State] : Request.Query[Parameters.State];
        if (!string.IsNullOrEmpty(state))
        {
            // Appends state to an existing query or starts a new one. For example, /cb?x=1 with
            // state "a b" becomes /cb?x=1&state=a%20b, and /cb becomes /cb?state=a%20b.
            redirectUri += (redirectUri.Contains('?') ? "&" : "?") + Parameters.State + "=" + Uri.EscapeDataString(state);
        }

        return Redirect(redirectUri);
    }

    /// <summary>
    /// Returns null for a null or empty email and for a NotFound reply; any other gRPC status
    /// propagates to the endpoint.
    /// </summary>
    private async Task<AccountDetails> FindAccount(string email, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(email))
        {
            return null;
        }

        try
        {
            var reply = await _accountClient.GetAccountDetailsAsync(new GetAccountDetailsRequest { Email = email },
                cancellationToken: cancellationToken);
            return reply.AccountDto;
        }
        catch (RpcException e) when (e.StatusCode == Grpc.Core.StatusCode.NotFound)
        {
            return null;
        }
    }

    /// <summary>
    /// Used by every account-based grant; null origin values become empty strings. Scopes must be
    /// set before resources and destinations, because both read them back from the identity. A
    /// caller that adds claims afterwards must call SetDestinations again.
    /// </summary>
    private async Task<ClaimsIdentity> CreateIdentity(AccountDetails account, string sessionId, string originSub,
        string originEmail, ImmutableArray<string> scopes, CancellationToken cancellationToken)
    {
        var identity = new ClaimsIdentity(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme, Claims.Name, Claims.Role)
            .SetAccountClaims(account, sessionId, originSub ?? string.Empty, originEmail ?? string.Empty);
        identity.SetScopes(scopes);
        identity.SetResources(await _scopeManager.ListResourcesAsync(identity.GetScopes(), cancellationToken).ToListAsync(cancellationToken));
        identity.SetDestinations(GetDestinations);
        return identity;
    }

    /// <summary>
    /// Name and Rank always go to the access token, and also to the identity token when the profile
    /// scope is set; Email works the same way with the email scope. Any other claim goes only to
    /// the access token. With scopes openid and email, a Name claim reaches only the access token,
    /// while Email reaches both.
    /// </summary>
    private static IEnumerable<string> GetDestinations(Claim claim)
    {
        switch (claim.Type)
        {
            case Claims.Name or AccessClientClaims.Rank:
                yield return Destinations.AccessToken;
                if (claim.Subject.HasScope(Scopes.Profile))
                    yield return Destinations.IdentityToken;
                yield break;

            case Claims.Email:
                yield return Destinations.AccessToken;
                if (claim.Subject.HasScope(Scopes.Email))
                    yield return Destinations.IdentityToken;
                yield break;

            // The session marker stays in the stored token (CustomTokenManager) only.
            case "AspNet.Identity.SecurityStamp":
                yield break;

            default:
                yield return Destinations.AccessToken;
                yield break;
        }
    }

    /// <summary>
    /// Forbid with these properties on the OpenIddict scheme makes OpenIddict answer with this
    /// error code and description.
    /// </summary>
    private static AuthenticationProperties ErrorProperties(string error, string description) =>
        new(new Dictionary<string, string>
        {
            [OpenIddictServerAspNetCoreConstants.Properties.Error] = error,
            [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = description
        });
}
