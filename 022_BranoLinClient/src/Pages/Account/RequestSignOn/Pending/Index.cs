/*
 * Waiting page shown while a hire request is pending, and each visit re-checks the hire status. An
 * active hire moves the user on to role choice. A rejected hire, or none at all, signs the user
 * out of "RoleInitialSetup" and returns them to login. Any other status shows the page again. The
 * only post action is Logout.
 */
using System.Threading.Tasks;
using Access.Client.Shared;
using static Access.Client.Shared.Account;
using BranoLin.Client.Domain;
using BranoLin.Client.Extensions;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace BranoLin.Client.Pages.Account.RequestSignOn.Pending
{
    public class IndexModel : PageModel
    {
        private readonly AccountClient _accountClient;

        [BindProperty] public InputModel Input { get; set; }
        public AccountDomain Account { get; private set; }

        public IndexModel(AccountClient accountClient)
        {
            _accountClient = accountClient;
        }

        public async Task<IActionResult> OnGet(string returnUrl = null)
        {
            await BuildModels(returnUrl);

            if (Account == null)
            {
                return RedirectToPage("/Account/Login/Index", new { Input?.ReturnUrl });
            }

            var accountHire = await _accountClient.GetAccountHireAsync(new GetAccountHireRequest { Username = Account.Email });

            if (accountHire.Status == HireStatus.Active)
            {
                return RedirectToPage("/Account/ChooseRole/Index", new { Input?.ReturnUrl });
            }

            // None is handled like Rejected, so a user with no request is sent back to log in
            // rather than left waiting.
            if (accountHire.Status == HireStatus.Rejected ||
                accountHire.Status == HireStatus.None)
            {
                await HttpContext.SignOutAsync("RoleInitialSetup");
                return RedirectToPage("/Account/Login/Index", new { Input?.ReturnUrl });
            }

            return Page();
        }

        public async Task<IActionResult> OnPost()
        {
            // Any other Button value only redisplays the page.
            if (Input?.Button == "Logout")
            {
                await HttpContext.SignOutAsync("RoleInitialSetup");
                return RedirectToPage("/Account/Login/Index", new { Input?.ReturnUrl });
            }

            return Page();
        }

        /// <summary>
        /// Unlike RequestSignOn, this page loads only the user, so Account is the only data the
        /// view gets.
        /// </summary>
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
        }
    }

    [ValidateAntiForgeryToken]
    public class InputModel
    {
        public string ReturnUrl { get; set; }
        public string Button { get; set; }
    }
}
