/*
 * Renders the login page's default view for GET requests, with no checks.
 */
using Microsoft.AspNetCore.Mvc;

namespace web_core.Controllers;


public class AccountLoginController : Controller
{
    [HttpGet]
    public IActionResult Index()
    {
        return View();
    }
}
