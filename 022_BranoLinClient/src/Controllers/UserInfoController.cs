/*
 * Serves the OpenID Connect userinfo endpoint over GET and POST for tokens accepted by the
 * OpenIddict server scheme. The email claim from the token is used to look up the account through
 * the account client. The endpoint returns a JSON claim set built from the account, plus origin
 * claims copied from the token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Access.Client.Shared;
using static Access.Client.Shared.Account;
using BranoLin.Client.Utils;
using Microsoft.AspNetCore.Authentication;
using OpenIddict.Abstractions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using OpenIddict.Server.AspNetCore;

namespace BranoLin.Client.Controllers;

public class UserInfoController : Controller
{
    private readonly AccountClient _accountClient;

    public UserInfoController(AccountClient accountClient)
    {
        _accountClient = accountClient;
    }
    
    [Authorize(AuthenticationSchemes = OpenIddictServerAspNetCoreDefaults.AuthenticationScheme)]
    [HttpGet("~/connect/userinfo")]
    [HttpPost("~/connect/userinfo")]
    [Produces("application/json")]
    public async Task<IActionResult> UserInfo(CancellationToken cancellationToken)
    {
        // The email may be null if the token lacks that claim; it is passed to the lookup
        // unchanged.
        var email = User.GetClaim("email");

        var accountDetails = await _accountClient.GetAccountDetailsAsync(new GetAccountDetailsRequest
        {
            Email = email
        }, cancellationToken: cancellationToken);

        // An empty lookup result ends the request with 400 "User not found".
        if (accountDetails.AccountDto == null)
        {
            return BadRequest("User not found");
        }

        var account = accountDetails.AccountDto;

        if (account == null)
        {
            return Challenge(
                authenticationSchemes: OpenIddictServerAspNetCoreDefaults.AuthenticationScheme,
                properties: new AuthenticationProperties(new Dictionary<string, string>
                {
                    [OpenIddictServerAspNetCoreConstants.Properties.Error] = "invalid_token",
                    [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = "The specified access token is bound to an account that no longer exists."
                }));
        }

        // email_verified is always reported as true. Missing rank or origin values become empty
        // strings, so every one of these keys is present in the response.
        var claims = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            [OpenIddictConstants.Claims.Subject] = account.Id.ToString(),
            [OpenIddictConstants.Claims.Email] = account.Email,
            [OpenIddictConstants.Claims.EmailVerified] = true,
            [OpenIddictConstants.Claims.Name] = account.Name,
            [AccessClientClaims.Rank] = account.Rank ?? "",
            [AccessClientClaims.OriginSub] = User.GetClaim(AccessClientClaims.OriginSub) ?? "",
            [AccessClientClaims.OriginEmail] = User.GetClaim(AccessClientClaims.OriginEmail) ?? ""
        };
        
        return Ok(claims);
    }
}
