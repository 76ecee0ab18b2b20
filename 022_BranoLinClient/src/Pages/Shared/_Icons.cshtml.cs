/*
 * Page model for the shared icons page; its GET handler does nothing.
 */
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace BranoLin.Client.Pages.Shared
{
    public class _IconsModel : PageModel
    {
        public void OnGet()
        {
        }
    }

}
