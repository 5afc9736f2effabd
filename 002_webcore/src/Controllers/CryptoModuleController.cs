/*
 * Exposes two actions that hand the current HTTP context to Module, which builds the version
 * result and the file response. Module.Init receives PathProvider.PhysicalPath in the constructor,
 * so it runs each time this controller is created, before either action.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Allabex.CryptoModule.Web;
using Allabex.Meta.Service;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using web_core.Models;
using static System.Environment;
using static System.IO.Path;

namespace web_core.Controllers
{
    public class CryptoModuleController : BaseController<CryptoModuleController>
    {
        public CryptoModuleController(ILogger<CryptoModuleController> logger, IUserSessionStorage userSessionStorage) : base(logger, userSessionStorage)
        {
            Module.Init(PathProvider.PhysicalPath);
        }

        public Task<ActionResult<Module.GetVersionResult>> GetVersion() => Module.GetVersion(HttpContext);

        public Task<IActionResult> GetFile() => Module.GetFile(HttpContext);
    }
}
