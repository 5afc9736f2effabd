/*
 * Serves the main-menu model to the client through one action, Get. The MainMenuAdapter comes in
 * through the constructor, and the base class hands it back as OutcomeAdapter.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core;
using Allabex.Core.Chips.Archivers;
using Allabex.Core.Chips.CacheManager;
using Allabex.Core.Configuration;
using Allabex.Core.DomainObjects;
using Allabex.Core.DomainObjects.Adapters;
using Allabex.Core.DomainObjects.Adapters.MainMenu;
using Allabex.Core.DomainObjects.Adapters.MailManager;
using Allabex.Core.DomainObjects.MainMenu.Args;
using Allabex.Core.DomainObjects.MainMenu.Data;
using Allabex.Core.DomainObjects.MainMenu.Model;
using Allabex.Core.DomainObjects.MainMenu.ViewModel;
using Allabex.Core.DomainObjects.MainMenu.ViewModel.Filter;
using Allabex.Core.DomainObjects.MainMenu.ViewModel.Rows;
using Allabex.Core.Exceptions;
using Allabex.Core.Helpers;
using Allabex.Core.Security;
using Allabex.Core.Streaming;
using Allabex.Meta.Service.ListCache.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using web_core.Helpers;
using web_core.Models;
using IHostingEnvironment = Microsoft.AspNetCore.Hosting.IHostingEnvironment;
using MailManager = Allabex.Core.DomainObjects.MailManager;

namespace web_core.Controllers
{
    /// <summary>
    /// The second type argument of BaseController fixes the adapter type, so OutcomeAdapter is a
    /// MainMenuAdapter here.
    /// </summary>
    public class MainMenuController : BaseController<MainMenuController, MainMenuAdapter>
    {
        #region Constructors
        /// <summary>
        /// The adapter is injected per controller and passed to the base constructor unchanged, so
        /// this class keeps no fields of its own.
        /// </summary>
        public MainMenuController(MainMenuAdapter outcomeAdapter, ILogger<BaseController<MainMenuController, MainMenuAdapter>> logger, IUserSessionStorage userSessionStorage)
            : base(outcomeAdapter, logger, userSessionStorage)
        {
        }

        #endregion

        #region Functions
        /// <summary>
        /// Получение модели меню
        /// </summary>
        /// <param name="modificationTime">Дата последних изменений (Устаревшая)</param>
        /// <param name="cancellationToken"></param>
        public async Task<MainMenuDto> Get(DateTime? modificationTime, CancellationToken cancellationToken = default)
        {
            // modificationTime, null included, goes to SchemaInner.GetMainMenu untouched, together
            // with the adapter and the current user session.
            return await SchemaInner.GetMainMenu(modificationTime, OutcomeAdapter, UserSession, cancellationToken);
        }
        #endregion
    }

}
