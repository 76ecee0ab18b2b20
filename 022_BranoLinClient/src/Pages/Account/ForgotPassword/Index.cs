/*
 * Collects an email address and asks the account service to start a password change for it. A
 * service error is shown on the username field, and success moves on to the request-sent page. The
 * "GoBack" button returns to login with the return URL.
 */
using System.Threading.Tasks;
using Access.Client.Shared;
using static Access.Client.Shared.Account;
using Grpc.Core;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace BranoLin.Client.Pages.Account.ForgotPassword
{
    public class IndexModel : PageModel
    {
        private readonly AccountClient _accountClient;

        public IndexModel(AccountClient _accountClient)
        {
            this._accountClient = _accountClient;
        }

        [BindProperty]
        public InputModel Input { get; set; }

        public IActionResult OnGet(string returnUrl)
        {
            if (returnUrl == null)
            {
                returnUrl = Url.Content("~/");
            }

            Input = new InputModel();
            // Input was just created, so its ReturnUrl is null and returnUrl, which defaults to
            // the site root, is always used.
            Input.ReturnUrl = Input.ReturnUrl ?? returnUrl;
            return Page();
        }

        public async Task<IActionResult> OnPost()
        {
            // Checked before the service call, so going back never sends a request.
            if (Input?.Button == "GoBack")
            {
                return RedirectToPage("/Account/Login/Index", new { Input?.ReturnUrl });
            }

            try
            {
                // A null Input sends an empty email rather than failing locally.
                await _accountClient.RequestPasswordChangeAsync(new RequestPasswordChangeRequest
                {
                    Email = Input?.Username ?? string.Empty
                });
            }
            catch (RpcException e)
            {
                // The RPC status detail becomes the message under the username field, and the form
                // is shown again.
                ModelState.AddModelError("Input.Username", e.Status.Detail);
                return Page();
            }

            return RedirectToPage("/Account/ForgotPassword/RequestSent/Index", new { Input?.ReturnUrl });
        }
    }

    public class InputModel
    {
        public string ReturnUrl { get; set; }
        public string Username { get; set; }
        public string Button { get; set; }
        public bool ResetPasswordRequested { get; set; }
    }
}
