/*
 * Razor page model for the webmail-moved page, reachable without signing in.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace BranoLin.Client.Pages.Account.WebmailMoved
{
    [AllowAnonymous]
    public class IndexModel : PageModel
    {
    }
}
