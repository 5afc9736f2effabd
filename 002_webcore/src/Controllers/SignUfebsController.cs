/*
 * Adds no behavior of its own: it exposes SignController's signing actions under its own
 * controller type and sets Name accordingly.
 */
using System;
using Microsoft.Extensions.Logging;
using web_core.Models;

namespace web_core.Controllers
{
    public class SignUfebsController : SignController<SignUfebsController>
    {
        public SignUfebsController(IServiceProvider serviceProvider, ILogger<SignController<SignUfebsController>> logger, ISessionStorage sessionStorage, IUserSessionStorage userSessionStorage) : base(serviceProvider, logger, sessionStorage, userSessionStorage)
        {
            Name = "SignUfebsController";
        }
    }
}
