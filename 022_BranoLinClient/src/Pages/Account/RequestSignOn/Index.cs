/*
 * Lets a signed-in user who has no hire ask for one up to a chosen end date and routes them by the
 * hire status. OnGet loads the user and the ship name through BuildModels, checks the current hire
 * by email, and sends pending requests to the Pending page. OnPost either logs out or registers
 * the hire, records the activity, and redirects to role choice when the hire is active or to
 * Pending when it is waiting.
 */
using System;
using System.Threading.Tasks;
using Access.Client.Shared;
using static Access.Client.Shared.Account;
using Access.Client.Shared.Dtos;
using BranoLin.Client.Domain;
using BranoLin.Client.Extensions;
using BranoLin.Client.Services;
using BranoLin.Client.Utils;
using IxdeTec.Client.Ship;
using Google.Protobuf.WellKnownTypes;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace BranoLin.Client.Pages.Account.RequestSignOn
{
    public class IndexModel : PageModel
    {
        private readonly AccountClient _accountClient;
        private readonly Ship.ShipClient _shipClient;
        private readonly IUserActivityService _userActivityService;

        [BindProperty] public InputModel Input { get; set; }
        
        public AccountDomain Account { get; set; }
        
        public string ShipName { get; set; }
        
        public IndexModel(AccountClient accountClient, Ship.ShipClient shipClient, IUserActivityService userActivityService)
        {
            _accountClient = accountClient;
            _shipClient = shipClient;
            _userActivityService = userActivityService;
        }

        public async Task<IActionResult> OnGet(string returnUrl = null)
        {
            await BuildModels(returnUrl);

            if (Account == null)
            {
                return RedirectToPage("/Account/Login/Index", new { Input?.ReturnUrl });
            }

            // The hire is looked up by the account's email, not by its id.
            var accountHire = await _accountClient.GetAccountHireAsync(new GetAccountHireRequest { Username = Account.Email });

            if (accountHire.Status == HireStatus.Pending)
            {
                return RedirectToPage("/Account/RequestSignOn/Pending/Index", new { Input?.ReturnUrl });
            }

            return Page();
        }

        public async Task<IActionResult> OnPost()
        {
            if (Input?.Button == "Logout")
            {
                await HttpContext.SignOutAsync("RoleInitialSetup");
                return RedirectToPage("/Account/Login/Index", new { Input?.ReturnUrl });
            }

            // Any other Button value, or none, falls through to redisplay the page.
            if (Input?.Button == "RegisterSignOn")
            {
                var userInfo = await HttpContext.GetUserInfo();
                if (userInfo == null)
                {
                    return RedirectToPage("/Account/Login/Index", new { Input?.ReturnUrl });
                }

                // SpecifyKind marks the posted date as UTC without shifting it, which
                // Timestamp.FromDateTime needs. An end date before today is raised to now.
                // Example: the 1st when today is the 3rd becomes the current instant.
                var toDateValue = DateTime.SpecifyKind(Input.To, DateTimeKind.Utc);
                if (toDateValue.Date < DateTime.UtcNow.Date)
                {
                    toDateValue = DateTime.UtcNow;
                }
                // The hire always starts at the current instant. Only the end date comes from the
                // form.
                var result = await _accountClient.RegisterHireAsync(new RegisterHireRequest
                {
                    FromDate = Timestamp.FromDateTime(DateTime.UtcNow),
                    ToDate = Timestamp.FromDateTime(toDateValue),
                    AccountId = userInfo.Id
                });

                await _userActivityService.StoreUserActivity(UserActivityAccessDetailsHelper.HireRequested(result), new UserActivityUserDto
                {
                    Id = userInfo.Id,
                    Email = userInfo.Email
                }, true);

                // A status other than Active or Pending leaves the user on this page.
                if (result.Status == HireStatus.Active)
                {
                    return RedirectToPage("/Account/ChooseRole/Index", new { Input.ReturnUrl });
                }

                if (result.Status == HireStatus.Pending)
                {
                    return RedirectToPage("/Account/RequestSignOn/Pending/Index", new { Input.ReturnUrl });
                }
            }

            return Page();
        }

        public async Task BuildModels(string returnUrl)
        {
            if (Input == null)
            {
                // The defaults offer a one-month hire starting now.
                var inputModel = new InputModel
                {
                    ReturnUrl = returnUrl,
                    From = DateTime.UtcNow,
                    To = DateTime.UtcNow.AddMonths(1),
                };

                Input = inputModel;
            }

            var userInfo = await HttpContext.GetUserInfo();
            if (userInfo == null)
            {
                return;
            }

            Account = userInfo;

            var shipInfo = await _shipClient.GetShipInfoAsync(new Empty());
            // The null-conditional leaves ShipName null when the ship service returns no info.
            ShipName = shipInfo?.Name;
        }
    }

    public class InputModel
    {
        public string ReturnUrl { get; set; }
        public DateTime From { get; set; }
        public DateTime To { get; set; }
        public string Button { get; set; }
    }
}
