/*
 * Stops authorization requests from the roundcube client when the signed-in account lacks webmail
 * access, and redirects the browser to a WebmailMoved page instead. Every other client passes
 * through unchecked. So does any request with no HTTP context, no successful default-scheme
 * authentication, or a subject that is not numeric. Access is looked up from the account service
 * by numeric account id, and a failed call counts as no access.
 */
using Access.Client.Shared;
using static Access.Client.Shared.Account;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using OpenIddict.Server;

namespace BranoLin.Client.Validations;

public sealed class ValidateWebmailPermission : IOpenIddictServerHandler<OpenIddictServerEvents.ValidateAuthorizationRequestContext>
{
    private AccountClient _accountClient;
    private IHttpContextAccessor _httpContextAccessor;
    private ILogger<ValidateWebmailPermission> _logger;
    
    public ValidateWebmailPermission(AccountClient accountClient, IHttpContextAccessor httpContextAccessor, ILogger<ValidateWebmailPermission> logger)
    {
        _accountClient = accountClient;
        _httpContextAccessor = httpContextAccessor;
        _logger = logger;
    }
    
    public async ValueTask HandleAsync(OpenIddictServerEvents.ValidateAuthorizationRequestContext context)
    {
        if (context is null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        // Only check for Roundcube/webmail client
        if (context.ClientId != Utils.ClientIds.Roundcube)
        {
            return;
        }

        // Try to get the current user from ASP.NET Core authentication IF logged in
        var httpContext = _httpContextAccessor.HttpContext;
        // Without an HTTP context there is nothing to authenticate or redirect, so the request
        // continues.
        if (httpContext is null)
        {
            return;
        }

        AuthenticateResult? result;
        result = await httpContext.AuthenticateAsync();

        // Anonymous requests are not checked here and continue through the normal authorization
        // flow.
        if (result?.Succeeded != true)
        {
            return;
        }

        // Try to get user ID from the principal subject
        var userIdClaim = result.Principal?.FindFirst("sub")?.Value;
        // The subject must parse as a long. For example, "42" is checked as account 42, while
        // "abc" or an empty value lets the request continue.
        if (string.IsNullOrEmpty(userIdClaim) || !long.TryParse(userIdClaim, out var userId))
        {
            return;
        }

        bool hasAccess;
        try
        {
            var hasWebmailAccessReply = await _accountClient.GetWebmailAccessAsync(
                new GetWebmailAccessRequest { AccountId = userId },
                cancellationToken: httpContext.RequestAborted);

            // An error message is only logged; HasAccess from the same reply still decides the
            // outcome.
            if (!string.IsNullOrEmpty(hasWebmailAccessReply.ErrorMessage))
            {
                _logger.LogWarning(
                    "Webmail access check for user {UserId} returned error: {Error}",
                    userId,
                    hasWebmailAccessReply.ErrorMessage);
            }

            hasAccess = hasWebmailAccessReply.HasAccess;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to check webmail access for user {UserId}", userId);
            // Any exception denies access, so when the account service cannot be reached,
            // roundcube users are redirected.
            hasAccess = false;
        }

        // Redirect to the webmail moved page if no webmail permission
        if (!hasAccess)
        {
            // Example: with PathBase "/auth", the target becomes "/auth/Account/WebmailMoved".
            var webmailMovedPagePath = httpContext.Request.PathBase + "/Account/WebmailMoved";
            _logger.LogInformation(
                "User {UserId} denied webmail access - redirecting to {RedirectUrl}",
                userId,
                webmailMovedPagePath);

            httpContext.Response.Redirect(webmailMovedPagePath);
            // HandleRequest marks the response as already produced, so OpenIddict sends no
            // authorization response after the redirect.
            context.HandleRequest();
        }
    }
}
