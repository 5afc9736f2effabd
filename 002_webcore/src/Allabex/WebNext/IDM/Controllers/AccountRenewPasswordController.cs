/*
 * Serves GET /renew-password. Invalid model state gives 422 with the errors, and a missing or
 * empty code redirects to root.
 */
using Microsoft.AspNetCore.Mvc;

namespace Allabex.WebNext.IDM.Controllers;

[Route("renew-password")]
public class AccountRenewPasswordController : Controller
{
    [HttpGet]
    public IActionResult Index([FromQuery] string code)
    {
        if (!ModelState.IsValid) return UnprocessableEntity(ModelState);

        if (string.IsNullOrEmpty(code)) return Redirect("~/");

        return View();
    }
}
