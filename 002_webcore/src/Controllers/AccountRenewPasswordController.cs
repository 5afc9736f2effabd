/*
 * Handles GET /renew-password. Invalid model state returns 422 with its errors, a missing or empty
 * code redirects to the site root, and otherwise the page view renders.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;


namespace web_core.Controllers
{
    [Route("renew-password")]
    public class AccountRenewPasswordController : Controller
    {
        [HttpGet]
        public IActionResult Index([FromQuery] string code)
        {
            if (!ModelState.IsValid)
            {
                return UnprocessableEntity(ModelState);
            }
            if (string.IsNullOrEmpty(code))
            {
                return Redirect("~/");
            }
            return View();
        }
    }
}
