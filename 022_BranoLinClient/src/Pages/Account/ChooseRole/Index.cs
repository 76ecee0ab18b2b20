/*
 * Lets a user who has passed password login choose which linked role account to sign in as, then
 * signs them in with a persistent cookie for that choice. OnGet and OnPost both start with
 * BuildModels, which loads the stored user info and the role list; if no user info is stored, both
 * send the user back to the login page. When the list holds no other account, OnGet posts for the
 * user with their own id, so a user with no roles is signed in directly. The chosen id is saved in
 * a cookie, and BuildModels reads it to list that role first.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Access.Client.Shared;
using static Access.Client.Shared.Account;
using BranoLin.Client.Domain;
using BranoLin.Client.Extensions;
using BranoLin.Client.Services;
using BranoLin.Client.Utils;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using AccountDomain = BranoLin.Client.Domain.AccountDomain;

namespace BranoLin.Client.Pages.Account.ChooseRole
{
    [AllowAnonymous]
    public class IndexModel : PageModel
    {
        private readonly AccountClient _accountClient;
        private readonly IUserActivityService _userActivityService;

        /// <summary>
        /// Stores the account id of the last role signed into, as a decimal string.
        /// GetLastChosenRoleId reads it and SaveLastChosenRoleId writes it.
        /// </summary>
        public const string LastChosenRoleCookieName = "LastChosenRoleId";
        
        /// <summary>
        /// Bound from the form on POST only. On GET it is null until BuildModels creates it with
        /// the return URL.
        /// </summary>
        [BindProperty]
        public InputModel Input { get; set; }
        public AccountDomain Account { get; set; }
        /// <summary>
        /// Starts empty so the Length check in OnGet and the view still work when BuildModels
        /// returns early.
        /// </summary>
        public AccountRoleDto[] Roles { get; set; } = Array.Empty<AccountRoleDto>();

        public IndexModel(
            AccountClient accountClient,
            IUserActivityService userActivityService)
        {
            _accountClient = accountClient;
            _userActivityService = userActivityService;
        }

        public async Task<IActionResult> OnGet(string returnUrl)
        {
            await BuildModels(returnUrl);

            if (Account == null)
            {
                return RedirectToPage("/Account/Login/Index", new { returnUrl });
            }

            // Roles excludes the user's own account, so zero means there is nothing else to choose
            // from.
            if (Roles.Length == 0)
            {
                IActionResult result = await PerformLoginToSingleAccountRole();
                return result;
            }

            return Page();
        }

        public async Task<IActionResult> OnPost()
        {
            await BuildModels(Input.ReturnUrl);

            if (Account == null)
            {
                return RedirectToPage("/Account/Login/Index", new { Input.ReturnUrl });
            }

            if (ModelState.IsValid &&
                Input.Button == "Logout")
            {
                // The Logout button ends the "RoleInitialSetup" sign-in instead of choosing a
                // role.
                await HttpContext.SignOutAsync("RoleInitialSetup");
                return RedirectToPage("/Account/Login/Index", new { Input.ReturnUrl });
            }
            else if (ModelState.IsValid)
            {
                var userInfo = await HttpContext.GetUserInfo();
                if (userInfo == null)
                {
                    return RedirectToPage("/Account/Login/Index", new { Input.ReturnUrl });
                }

                Account = userInfo;
                // The unfiltered reply is searched here, so the user's own id is accepted; this is
                // how PerformLoginToSingleAccountRole succeeds. An id that is not in the reply
                // falls through to Page().
                var rolesReply = await _accountClient.GetAccountRolesAsync(new GetAccountRolesRequest { AccountId = Account.Id });
                var accountInfo = rolesReply.AccountRoles.FirstOrDefault(x => x.AccountId == Input.AccountId);
                if (accountInfo != null && accountInfo != null)
                {
                    SaveLastChosenRoleId(accountInfo.AccountId);

                    var claims = ClaimHelper.GetClaimsFromUser(
                        new AccountDomain { Id = accountInfo.AccountId, Email = accountInfo.Email, Name = accountInfo.Name },
                        Account);
                    var claimsIdentity = new ClaimsIdentity(claims, "Cookies");
                    var claimsPrincipal = new ClaimsPrincipal(claimsIdentity);

                    // The activity is recorded with the new principal before the sign-in happens.
                    await _userActivityService.StoreUserActivity(UserActivityAccessDetailsHelper.Success, claimsPrincipal, true,
                        clientId: PageModelHelper.GetClientIdFromReturnUrl(Input.ReturnUrl));

                    // IsPersistent keeps the sign-in cookie after the browser session ends.
                    // SignInAsync without a scheme uses the default scheme.
                    var authenticationProperties = new AuthenticationProperties { IsPersistent = true };

                    await HttpContext.SignInAsync(claimsPrincipal, authenticationProperties);

                    // LocalRedirect throws for a non-local URL. An empty return URL goes to the
                    // site root.
                    return LocalRedirect(string.IsNullOrEmpty(Input.ReturnUrl) ? "~/" : Input.ReturnUrl);
                }
            }

            return Page();
        }

        public async Task BuildModels(string returnUrl)
        {
            if (Input == null)
            {
                var inputModel = new InputModel
                {
                    ReturnUrl = returnUrl,
                };

                Input = inputModel;
            }

            var userInfo = await HttpContext.GetUserInfo();
            if (userInfo == null)
            {
                return;
            }

            Account = userInfo;

            var rolesReply = await _accountClient.GetAccountRolesAsync(new GetAccountRolesRequest { AccountId = Account.Id });

            var lastChosenRoleId = GetLastChosenRoleId();

            // The last-chosen role sorts first because true orders above false, and the rest
            // follow by name, then email. Example: roles 5 "Bo" and 7 "Al" with cookie 5 gives 5,
            // then 7.
            Roles = rolesReply.AccountRoles
                .Where(x => x.AccountId != Account.Id)
                .OrderByDescending(x => x.AccountId == lastChosenRoleId)
                .ThenBy(x => x.Name)
                .ThenBy(x => x.Email)
                .ToArray();
        }

        private long? GetLastChosenRoleId()
        {
            // A missing or non-numeric cookie gives null. No AccountId then matches, so the order
            // is name then email only.
            if (HttpContext.Request.Cookies.TryGetValue(LastChosenRoleCookieName, out var lastChosenRoleIdValue)
                && long.TryParse(lastChosenRoleIdValue, out var lastChosenRoleId))
            {
                return lastChosenRoleId;
            }

            return null;
        }

        private void SaveLastChosenRoleId(long roleId)
        {
            // The cookie expires one year from server local time. HttpOnly keeps it out of page
            // scripts.
            var options = new CookieOptions
            {
                Expires = DateTime.Now.AddYears(1),
                HttpOnly = true,
                Secure = false,
                SameSite = SameSiteMode.Lax
            };

            HttpContext.Response.Cookies.Append(LastChosenRoleCookieName, roleId.ToString(), options);
        }

        private async Task<IActionResult> PerformLoginToSingleAccountRole()
        {
            // Uses the user's own id so that the lookup in OnPost finds their own entry in the
            // roles reply.
            Input.AccountId = Account.Id;
            IActionResult result = await OnPost();
            return result;
        }
    }

    public class InputModel
    {
        public long AccountId { get; set; }
        public string ReturnUrl { get; set; }
        public string Button { get; set; }
    }
}
