/*
 * Checks the redirect_uri of an authorization request against the client's registered URIs, but
 * only for applications flagged UserCreated; every other application passes through unchanged. The
 * client is looked up by its id. Then either the single registered URI is filled in when the
 * request omits one, or the supplied URI is validated. Any failure rejects the request with
 * invalid_request.
 */
using BranoLin.Client.Data;
using OpenIddict.Abstractions;
using OpenIddict.Core;
using OpenIddict.Server;
using SR = OpenIddict.Abstractions.OpenIddictResources;

namespace BranoLin.Client.Validations;

public sealed class ValidateThirdPartyClientRedirectUri : IOpenIddictServerHandler<OpenIddictServerEvents.ValidateAuthorizationRequestContext>
{
    private readonly OpenIddictApplicationManager<AccessApplication> _applicationManager;
    
    public ValidateThirdPartyClientRedirectUri(OpenIddictApplicationManager<AccessApplication> applicationManager)
        => _applicationManager = applicationManager ?? throw new ArgumentNullException(nameof(applicationManager));
    
    public async ValueTask HandleAsync(OpenIddictServerEvents.ValidateAuthorizationRequestContext context)
    {
        if (context is null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        // A client id with no stored application throws an exception instead of rejecting the
        // request.
        var application = await _applicationManager.FindByClientIdAsync(context.ClientId!) ??
                          throw new InvalidOperationException(SR.GetResourceString(SR.ID0032));
        if (!application.UserCreated)
        {
            return;
        }
        if (string.IsNullOrEmpty(context.RedirectUri))
        {
            var redirectUris = await _applicationManager.GetRedirectUrisAsync(application);
            // Only an unambiguous default is accepted: zero registered URIs, or two or more,
            // reject the request.
            if (redirectUris.Length != 1)
            {
                context.Logger.LogInformation(6033, SR.GetResourceString(SR.ID6033), OpenIddictConstants.Parameters.RedirectUri);
                context.Reject(
                    error: OpenIddictConstants.Errors.InvalidRequest,
                    description: SR.FormatID2029(OpenIddictConstants.Parameters.RedirectUri));
                return;
            }
            // With exactly one registered URI, the request continues as if it had sent that URI.
            context.SetRedirectUri(redirectUris[0]);
            return;
        }
        // Matching is left to the application manager, which compares the URI against the stored
        // list.
        var valid = await _applicationManager.ValidateRedirectUriAsync(application, context.RedirectUri);
        if (!valid)
        {
            context.Logger.LogInformation(6046, SR.GetResourceString(SR.ID6046), context.RedirectUri);
            context.Reject(
                error: OpenIddictConstants.Errors.InvalidRequest,
                description: SR.FormatID2043(OpenIddictConstants.Parameters.RedirectUri));
        }
    }
}
