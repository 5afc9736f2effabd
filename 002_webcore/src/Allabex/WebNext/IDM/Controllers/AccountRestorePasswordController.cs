/*
 * Serves GET /restore-password. Invalid model state returns 422 with the errors, and a missing or
 * empty code redirects to the site root.
 */
using Microsoft.AspNetCore.Mvc;

namespace Allabex.WebNext.IDM.Controllers;

[Route("restore-password")]
public class AccountRestorePasswordController : Controller
{
    [HttpGet]
    public IActionResult Index([FromQuery] string code)
    {
        if (!ModelState.IsValid) return UnprocessableEntity(ModelState);

        if (string.IsNullOrEmpty(code)) return Redirect("~/");

        return View();
    }
}
