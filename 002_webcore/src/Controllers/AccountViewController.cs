/*
 * Serves the signed-in landing page at the root and the admin entry point at /admin. On the first
 * visit of a session, while its last entry is still DateTime.MinValue, the root action records a
 * login through the registration model for the session's data source and saves the session. Users
 * with no profile UID who pass the admin check are then sent on to /admin. In turn, /admin sends
 * anyone who fails the admin check back to the root.
 */
using Allabex.Core.DomainModels;
using Allabex.Core.DomainModels.Abstract;
using Allabex.Core.WebNext.Controllers.Core;
using Allabex.Core.WebNext.Models.Core;
using Allabex.IDM.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace web_core.Controllers
{
    [Authorize]
    public class AccountViewController : BaseController
    {
        private readonly IUserSessionAccessor m_userSessionAccessor;
        private readonly ModelProvider<RegistrationModel> m_modelProviderRegistrationModel;
        private readonly ProfileService m_profileService;

        public AccountViewController(IUserSessionAccessor userSessionAccessor,
            ModelProvider<RegistrationModel> modelProvider, ProfileService profileService)
        {
            m_modelProviderRegistrationModel = modelProvider;
            m_profileService = profileService;
            m_userSessionAccessor = userSessionAccessor;
        }

        [HttpGet("/")]
        public async Task<IActionResult> Index(CancellationToken cancellationToken)
        {
            // When UserSession is null, the ?. yields null, which never equals DateTime.MinValue,
            // so the block is skipped and nothing inside it dereferences a null session.
            if (m_userSessionAccessor.UserSession?.UserLastEntry == DateTime.MinValue)
            {
                var model = m_modelProviderRegistrationModel.ResolveModel(m_userSessionAccessor.UserSession.DataSource);
                // Storing the registered timestamp before saving means later requests see a value
                // other than MinValue and do not register again, unless the returned value is
                // itself MinValue.
                m_userSessionAccessor.UserSession.UserLastEntry = await model
                    .RegisterLoginAsync(m_userSessionAccessor.UserSession.DataSource, cancellationToken);
                await m_userSessionAccessor.UserSession.Save(false);
            }

            var userUid = await m_profileService.TryGetUserUidAsync(cancellationToken);
            if (!userUid.HasValue)
            {
                // The admin check runs only for users without a UID, so an admin who also has a
                // profile stays on the root view.
                if (await m_profileService.TryCheckAdminAccessAsync(cancellationToken))
                {
                    return RedirectToAction(nameof(Admin));
                }
            }

            return View();
        }


        [HttpGet("/admin")]
        public async Task<IActionResult> Admin(CancellationToken cancellationToken)
        {
            if (!await m_profileService.TryCheckAdminAccessAsync(cancellationToken))
            {
                // Index only redirects here after the same check succeeded, so the two actions
                // bounce between each other only if the check's result changes between requests.
                return RedirectToAction(nameof(Index));
            }

            // The path is given explicitly because the default lookup would search for a view
            // named Admin; the admin page reuses the home view.
            return View("~/Views/Home/Index.cshtml");
        }
    }
}
