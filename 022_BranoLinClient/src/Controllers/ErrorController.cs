/*
 * Renders the error view, filling it with the OpenIddict server response's error code and
 * description when the request carries one, and with an empty model otherwise.
 */
using OpenIddict.Abstractions;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;
using BranoLin.Client.ViewModels.Shared;

namespace BranoLin.Client.Controllers;

public class ErrorController : Controller
{
    [Route("error")]
    [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
    public IActionResult Error()
    {
        var response = HttpContext.GetOpenIddictServerResponse();

        if (response == null)
        {
            return View(new ErrorViewModel());
        }

        return View(new ErrorViewModel
        {
            Error = response.Error,
            ErrorDescription = response.ErrorDescription
        });
    }
}
