/*
 * Serves the create-password page at /create-password to anonymous callers. Invalid model state is
 * rejected first, and requests with a missing or empty code query value are sent back to the site
 * root.
 */
using Allabex.Core.WebNext.Controllers.Core;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;


namespace web_core.Controllers
{
    [Route("")]
    public class AccountCreatePasswordController : BaseController
    {
        [HttpGet("create-password")]
        [AllowAnonymous]
        public IActionResult Index([FromQuery] string code)
        {
            if (!ModelState.IsValid)
            {
                return ModelStateError();
            }
            if (string.IsNullOrEmpty(code))
            {
                return Redirect("~/");
            }
            return View();
        }
    }
}
