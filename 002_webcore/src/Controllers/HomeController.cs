/*
 * Serves the application's main view. It also accepts browser Content-Security-Policy violation
 * reports, logs each report's document and blocked addresses as a warning through the base
 * controller's Logger, and always answers 200.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using web_core.Extensions;


namespace web_core.Controllers
{
    public class HomeController : BaseController<HomeController>
    {

        public HomeController(ILogger<HomeController> logger,IUserSessionStorage userSessionStorage)
            : base(logger, userSessionStorage)
        {
        }

        public ActionResult Index()
        {
            return View();
        }

        /// <summary>
        /// The "~/" prefix makes the path /cspreport relative to the application root, so no
        /// controller route prefix is applied.
        /// </summary>
        [HttpPost("~/cspreport")]
        public IActionResult CspReport([FromBody] CspReportRequest request)
        {
            // A body without a csp-report object (or none) is logged with empty addresses.
            Logger.LogWarning("CSP Violation: " + request?.CspReport?.DocumentUri + ", " + request?.CspReport?.BlockedUri);

            return Ok();
        }
    }
}
