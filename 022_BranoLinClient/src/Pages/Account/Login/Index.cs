/*
 * Checks a username and password against the account service and decides where to go next. Success
 * stores a trimmed copy of the account as user info, which the following pages read back through
 * GetUserInfo. The user is then sent to change the password, to request a hire, or to choose a
 * role. An RPC failure is recorded as a failed activity and turned into a form error or an info
 * modal.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Access.Client.Shared;
using static Access.Client.Shared.Account;
using Access.Client.Shared.Dtos;
using BranoLin.Client.Domain;
using BranoLin.Client.Extensions;
using BranoLin.Client.Pages.Shared.DisplayTemplates;
using BranoLin.Client.Services;
using BranoLin.Client.Utils;
using Grpc.Core;
using Mapster;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;

namespace BranoLin.Client.Pages.Account.Login
{
    [AllowAnonymous]
    public class IndexModel : PageModel
    {
        private AccountClient _accountClient;
        private IUserActivityService _userActivityService;

        [BindProperty] public InputModel Input { get; set; }

        public IndexModel(
            AccountClient _accountClient,
            IUserActivityService _userActivityService,
            ILogger<IndexModel> _logger)
        {
            this._accountClient = _accountClient;
            this._userActivityService = _userActivityService;
        }

        public IActionResult OnGet(string returnUrl = null)
        {
            if (returnUrl == null)
            {
                returnUrl = Url.Content("~/");
            }

            Input = new InputModel();
            Input.ReturnUrl = Input.ReturnUrl ?? returnUrl;
            return Page();
        }

        public async Task<IActionResult> OnPost()
        {
            // Handled before validation, so an invalid email in Username does not block the Forgot
            // Password link.
            if (Input?.Button == "ForgotPassword")
            {
                return RedirectToPage("/Account/ForgotPassword/Index", new { Input?.ReturnUrl });
            }
            // Covers the EmailAddress check on Input.Username.
            if (!ModelState.IsValid)
            {
                return Page();
            }

            // The error keys are "Username" and "Password", not "Input.Username", so they are not
            // tied to the bound fields.
            AddModelErrorIfNullOrWhitespace(Input.Username, "Username", "Username is required");
            AddModelErrorIfNullOrWhitespace(Input.Password, "Password", "Password is required");
            if (!ModelState.IsValid)
            {
                return Page();
            }

            try
            {
                AuthenticationReply result = await _accountClient.AuthenticateAsync(new AuthenticationRequest
                {
                    Username = Input.Username,
                    Password = Input.Password
                });

                // A reply without a successful part means wrong credentials, and no user info is
                // stored.
                if (result.SuccessfulAuthenticationReply == null)
                {
                    ModelState.AddModelError("Input.Username", "Invalid email or password");
                    return Page();
                }

                //To store the minimum, otherwise the cookie will roll over its size
                AccountDetails account = result.SuccessfulAuthenticationReply.AccountDto;
                AccountDomain storedUserInfo = account.Adapt<AccountDomain>();
                // Hire is needed only when the account has none and is not stationary. Example:
                // HasHire false and IsStationary false gives true, while IsStationary true gives
                // false.
                storedUserInfo.RequiresHire = !account.HasHire && !account.IsStationary;

                // Stored before any redirect so that the change-password, sign-on and choose-role
                // pages can load the user.
                await HttpContext.StoreUserInfo(storedUserInfo);

                // A password equal to the username, compared case-insensitively in the current
                // culture, is treated like a forced change.
                if (account.ForceChangePassword || Input.Username.Equals(Input.Password, StringComparison.CurrentCultureIgnoreCase))
                {
                    return RedirectToPage("/Account/ChangePassword/Index", new { Input.ReturnUrl });
                }

                if (storedUserInfo.RequiresHire)
                {
                    return RedirectToPage("/Account/RequestSignOn/Index", new { Input.ReturnUrl });
                }

                return RedirectToPage("/Account/ChooseRole/Index", new { Input.ReturnUrl });

            }
            catch (RpcException e)
            {
                // Builds a principal that holds only the entered email, because no account is
                // known after a failure.
                var claimsPrincipal = PrepareInitialClaims();

                await _userActivityService.StoreUserActivity(
                    UserActivityAccessDetailsHelper.Failed(e.Status.Detail),
                    claimsPrincipal,
                    isOAuth: true,
                    clientId: PageModelHelper.GetClientIdFromReturnUrl(Input.ReturnUrl));

                // A denied direct login gets a modal instead of a field error.
                if (e.StatusCode == Grpc.Core.StatusCode.PermissionDenied)
                {
                    ShowUserDirectLoginForbidden();
                    return Page();
                }

                // The service's own detail is shown for failed authentication. Any other status
                // gets a generic message.
                if (e.StatusCode == Grpc.Core.StatusCode.Unauthenticated)
                {
                    ModelState.AddModelError("Input.Username", e.Status.Detail);
                    return Page();
                }

                ModelState.AddModelError("Input.Username", "Something went wrong");
                return Page();
            }
        }

        private void ShowUserDirectLoginForbidden()
        {
            // Sets the modal on Input, so the page returned from OnPost carries it.
            Input.InfoModal = new InfoModal
            {
                Title = "Direct Login Disabled",
                Message = "Your organisation has disabled direct login to this account. Please log in with your personal account and select the account you want to access from the list of  available role accounts.",
                Show = true,
                OkButton = "Okay"
            };
        }

        private ClaimsPrincipal PrepareInitialClaims()
        {
            var claims = new ClaimsIdentity("Cookies");
            claims.AddClaim(new Claim("email", Input.Username));
            var initialInfo = new ClaimsPrincipal(claims);
            return initialInfo;
        }

        private void AddModelErrorIfNullOrWhitespace(string fieldValue, string fieldName, string errorMessage)
        {
            if (string.IsNullOrWhiteSpace(fieldValue))
            {
                ModelState.AddModelError(fieldName, errorMessage);
            }
        }
    }

    [ValidateAntiForgeryToken]
    public class InputModel
    {
        [System.ComponentModel.DataAnnotations.EmailAddress] 
        public string Username { get; set; }
        public string Password { get; set; }
        public string ReturnUrl { get; set; }

        public InfoModal InfoModal { get; set; }
        public string Button { get; set; }
    }
}
