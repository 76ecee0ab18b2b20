/*
 * Shows the confirmation page after a password change request, together with the names of the
 * approvers the account service returns. Posting the page returns to login with the return URL.
 */
using System.Linq;
using System.Threading.Tasks;
using Access.Client.Shared;
using static Access.Client.Shared.Account;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace BranoLin.Client.Pages.Account.ForgotPassword.RequestSent
{
    public class IndexModel : PageModel
    {
        private readonly AccountClient _accountClient;

        public IndexModel(AccountClient _accountClient)
        {
            this._accountClient = _accountClient;
            // Set here so the view has an empty array on POST, where OnGet never runs.
            ApproverAccounts = new string[0];
        }

        [BindProperty]
        public InputModel Input { get; set; }

        public string[] ApproverAccounts { get; set; }

        public async Task<IActionResult> OnGet(string returnUrl)
        {
            if (returnUrl == null)
            {
                returnUrl = Url.Content("~/");
            }

            Input = new InputModel();
            Input.ReturnUrl = Input.ReturnUrl ?? returnUrl;

            // The request carries no fields, so the list depends on the service alone. Its Names
            // are copied into an array for the view.
            GetApproversOfRequestResetReply approvers = await _accountClient.GetApproversOfRequestResetPasswordAsync(new GetApproversOfRequestResetPasswordRequest());
            ApproverAccounts = approvers.Names.ToArray();
            return Page();
        }

        public IActionResult OnPost()
        {
            return RedirectToPage("/Account/Login/Index", new { Input?.ReturnUrl });
        }
    }

    public class InputModel
    {
        public string ReturnUrl { get; set; }
        public string Button { get; set; }
    }
}
