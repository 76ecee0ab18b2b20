using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;
using OpenIddict.Abstractions;
using OpenIddict.Client.AspNetCore;

namespace BranoLin.Client.Controllers;

public class AuthenticationController : Controller
{
	/// <summary>
	/// Antiforgery is not checked here, because the provider's form post cannot carry this app's
	/// token.
	/// </summary>
	[HttpGet("~/callback/login/{provider}"), HttpPost("~/callback/login/{provider}"), IgnoreAntiforgeryToken]
	public async Task<ActionResult> LogInCallback()
	{
		var result = await HttpContext.AuthenticateAsync(OpenIddictClientAspNetCoreDefaults.AuthenticationScheme);

		// A failed or anonymous external result ends with an exception rather than a challenge.
		if (result.Principal is not { Identity.IsAuthenticated: true })
		{
			throw new InvalidOperationException("The external authorization data cannot be used for authentication.");
		}

		// The fresh identity keeps only the claims copied below; everything else from the external
		// principal is dropped.
		var identity = new ClaimsIdentity("ExternalLogin", ClaimTypes.Name, ClaimTypes.Role);

		identity.SetClaim(ClaimTypes.Email, result.Principal.GetClaim(ClaimTypes.Email))
			.SetClaim(ClaimTypes.Name, result.Principal.GetClaim(ClaimTypes.Name))
			.SetClaim(ClaimTypes.NameIdentifier, result.Principal.GetClaim(ClaimTypes.NameIdentifier));
		// Keep the registration identifier so that the client registration can be resolved later.
		identity.SetClaim(OpenIddictConstants.Claims.Private.RegistrationId, result.Principal.GetClaim(OpenIddictConstants.Claims.Private.RegistrationId));

		// The external result's items are carried over; with no return URL, the user lands on the
		// root.
		var properties = new AuthenticationProperties(result.Properties.Items)
		{
			// Note: when using the cookie authentication scheme, ASP.NET Core handlers restrict the redirection
			// to the same host, so the absolute URL of the original page is automatically converted to a local path.
			RedirectUri = result.Properties.RedirectUri ?? "/"
		};

		// For scenarios where the default sign-in handler configured in the OpenIddict client
		// options is not the cookie handler (e.g when using ASP.NET Core Identity), the tokens
		// are explicitly stored in the authentication cookie to support our later refresh attempts.

		properties.StoreTokens(result.Properties.GetTokens().Where(token => token.Name is
			// Preserve the backchannel access and refresh tokens returned in the token response, if available.
			"backchannel_access_token" or
			OpenIddictClientAspNetCoreConstants.Tokens.RefreshToken
		));

		return SignIn(new ClaimsPrincipal(identity), properties);
	}
}
