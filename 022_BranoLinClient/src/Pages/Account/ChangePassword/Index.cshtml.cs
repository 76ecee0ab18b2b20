/*
 * Handles a signed-in user's password change on GET and POST. Both handlers first call
 * BuildModels, which fetches the password policy through the account client, maps it onto Input,
 * and loads the current user from the HTTP context. If there is no user, they redirect to login
 * and carry the return URL along. On POST, the new password must pass model validation, must
 * differ from the user's email, and must match the policy regex before the change RPC is sent. A
 * failed reply or an RPC error is shown as an error on the new password field. On success,
 * RequiresHire decides whether the user goes to request sign-on or to choose a role.
 */
using BranoLin.Client.Extensions;
using System;
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Access.Client.Shared;
using static Access.Client.Shared.Account;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using BranoLin.Client.Domain;
using Mapster;

namespace BranoLin.Client.Pages.Account.ChangePassword;

[AllowAnonymous]
public class IndexModel : PageModel
{
    private readonly AccountClient _accountClient;

    public IndexModel(
        AccountClient accountClient)
    {
        _accountClient = accountClient;
    }

    [BindProperty]
    public InputModel Input { get; set; }
    public AccountDomain? Account { get; set; }

    public async Task<IActionResult> OnGet(string returnUrl)
    {
        await BuildModels(returnUrl);
        if (Account == null)
        {
            return RedirectToPage("/Account/Login/Index", new { returnUrl });
        }

        return Page();
    }

    public async Task<IActionResult> OnPost()
    {
        // BuildModels must run before Account is read, since Account stays null until it
        // completes.
        await BuildModels(Input.ReturnUrl);
        if (Account == null)
        {
            return RedirectToPage("/Account/Login/Index", new { returnUrl = Input.ReturnUrl });
        }

        if (!ModelState.IsValid) return Page();

        if (Account.Email.Equals(Input.NewPassword, StringComparison.CurrentCultureIgnoreCase))
        {
            ModelState.AddModelError("Input.NewPassword", "New password must be different from the email address");
            return Page();
        }

        // The regex comes from the policy fetched in BuildModels, which overwrites any posted
        // PasswordPolicy value.
        if (!Regex.IsMatch(Input.NewPassword, Input.PasswordPolicy.PasswordRegex))
        {
            ModelState.AddModelError("Input.NewPassword", "Password doesn't meet the required criteria");
            return Page();
        }

        try
        {
            var reply = await _accountClient.ChangeAccountPasswordAsync(
                new ChangeAccountPasswordRequest
                {
                    Username = Account.Email,
                    NewPassword = Input.NewPassword
                });

            // The reply is a oneof, and only the failed case is treated as an error; any other
            // case continues to the redirects.
            if (reply.ReplyCase == ChangeAccountPasswordReply.ReplyOneofCase.FailedChangeAccountPasswordReply)
            {
                ModelState.AddModelError("Input.NewPassword", reply.FailedChangeAccountPasswordReply.ErrorMessage);
                return Page();
            }
        }
        catch (Grpc.Core.RpcException)
        {
            ModelState.AddModelError("Input.NewPassword", "Error occurred while changing password");
            return Page();
        }

        if (Account.RequiresHire)
        {
            return RedirectToPage("/Account/RequestSignOn/Index", new { returnUrl = Input.ReturnUrl });
        }

        return RedirectToPage("/Account/ChooseRole/Index", new { returnUrl = Input.ReturnUrl });
    }

    public async Task BuildModels(string returnUrl)
    {
        var passwordPolicy = (await _accountClient.GetAccountPasswordPolicyAsync(new()))
            .Adapt<BranoLin.Client.Domain.PasswordPolicy>();

        // On GET, Input is null and is created here; on POST, the bound Input is kept with its
        // posted values.
        Input ??= new InputModel()
        {
            ReturnUrl = returnUrl
        };
        Input.PasswordPolicy = passwordPolicy;

        Account = await HttpContext.GetUserInfo();
    }
}

public class InputModel
{
    public required string ReturnUrl { get; set; }
    public PasswordPolicy PasswordPolicy { get; set; }
    
    [Required(ErrorMessage = "New password field is required")]
    [MaxLength(128)]
    public string NewPassword { get; set; }
    
    [Required(ErrorMessage = "Confirm new password field is required")]
    [Compare(nameof(InputModel.NewPassword), ErrorMessage = "New password and confirm new password fields must match")]
    public string ConfirmNewPassword { get; set; }
}
