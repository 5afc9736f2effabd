/*
 * Serves the signed-in landing page and the admin page. On a session's first visit, Index records
 * the login through the registration model for the session's data source and saves the returned
 * time into the session. Index then sends users who have no user UID but pass the admin check to
 * Admin. Admin sends anyone who fails that check back to Index, so the two redirects cannot loop
 * while the check gives the same answer on both requests.
 */
using Allabex.Core.DomainModels;
using Allabex.Core.DomainModels.Abstract;
using Allabex.IDM.Web.Services;
using Allabex.WebNext.Core;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Allabex.WebNext.IDM.Controllers;

[Authorize]
public class AccountViewController : Controller
{
    private readonly ProfileService m_profileService;

    private readonly IUserSessionAccessor m_userSessionAccessor;
    private readonly ModelProvider<RegistrationModel> m_modelProviderRegistrationModel;

    public AccountViewController(
        IUserSessionAccessor userSessionAccessor,
        ModelProvider<RegistrationModel> modelProvider,
        ProfileService profileService)
    {
        m_modelProviderRegistrationModel = modelProvider;
        m_profileService = profileService;
        m_userSessionAccessor = userSessionAccessor;
    }

    [HttpGet("/")]
    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        // DateTime.MinValue marks a session whose last entry was never recorded. Once a returned
        // time is stored and saved, later requests skip this block, unless RegisterLoginAsync
        // itself returned DateTime.MinValue.
        if (m_userSessionAccessor.UserSession.UserLastEntry == DateTime.MinValue)
        {
            var model = m_modelProviderRegistrationModel.ResolveModel(m_userSessionAccessor.UserSession.DataSource);

            m_userSessionAccessor.UserSession.UserLastEntry =
                await model.RegisterLoginAsync(m_userSessionAccessor.UserSession.DataSource, cancellationToken);
            await m_userSessionAccessor.UserSession.Save();
        }

        var result = await m_profileService.TryGetUserUidAsync(cancellationToken);
        // Only a null UID leads to the admin check. A user with a UID always gets the regular
        // view.
        if (result is null)
        {
            var adminResult = await m_profileService.TryCheckAdminAccessAsync(cancellationToken);
            if (adminResult) return RedirectToAction(nameof(Admin));
        }

        return View();
    }

    [HttpGet("/admin")]
    public async Task<IActionResult> Admin(CancellationToken cancellationToken)
    {
        var result = await m_profileService.TryCheckAdminAccessAsync(cancellationToken);
        if (!result) return RedirectToAction(nameof(Index));

        // Renders the Home index view by absolute path, not a view belonging to this controller.
        return View("~/Views/Home/Index.cshtml");
    }
}
