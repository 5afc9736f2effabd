/*
 * Renders the login view. Having no route attribute, it is reachable only through conventional
 * routing.
 */
using Microsoft.AspNetCore.Mvc;

namespace Allabex.WebNext.IDM.Controllers;

public class AccountLoginController : Controller
{
    [HttpGet]
    public IActionResult Index()
    {
        return View();
    }
}
