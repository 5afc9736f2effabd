/*
 * Serves GET /create-password to anonymous users. Invalid model state goes to ModelStateError, and
 * a missing or empty code redirects to the site root; otherwise the view is shown.
 */
using Allabex.WebNext.Core.Controllers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Allabex.WebNext.IDM.Controllers;

[Route("")]
public class AccountCreatePasswordController : BaseController
{
    [HttpGet("create-password")]
    [AllowAnonymous]
    public IActionResult Index([FromQuery] string code)
    {
        if (!ModelState.IsValid) return ModelStateError();
        if (string.IsNullOrEmpty(code)) return Redirect("~/");

        return View();
    }
}
