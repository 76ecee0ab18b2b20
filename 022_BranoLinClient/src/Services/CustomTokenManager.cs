/*
 * OpenIddict token manager that runs the standard token population and then copies the principal's
 * session_id claim into the token's SessionId.
 */
using BranoLin.Client.Data;
using OpenIddict.Abstractions;
using OpenIddict.Core;

namespace BranoLin.Client.Services;

public class CustomTokenManager : OpenIddictTokenManager<AccessToken>
{
    public CustomTokenManager(IOpenIddictTokenCache<AccessToken> cache, Microsoft.Extensions.Logging.ILogger<OpenIddictTokenManager<AccessToken>> logger, Microsoft.Extensions.Options.IOptionsMonitor<OpenIddictCoreOptions> options, IOpenIddictTokenStore<AccessToken> store) : base(cache, logger, options, store)
    {
    }

    public override async ValueTask PopulateAsync(AccessToken token, OpenIddictTokenDescriptor descriptor, CancellationToken cancellationToken = default)
    {
        await base.PopulateAsync(token, descriptor, cancellationToken);

        var sessionId = descriptor.Principal?.FindFirst("session_id")?.Value;

        // A missing principal, a missing claim or an empty value leaves SessionId as the base
        // population set it.
        if (!string.IsNullOrEmpty(sessionId))
            token.SessionId = sessionId;
    }
}
