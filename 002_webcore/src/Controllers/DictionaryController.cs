/*
 * Dictionary controller that reads its rows through the list-cache document-list base, using
 * DictionaryAdapter.
 */
using Allabex.Meta.DomainObjects.Adapters;
using Allabex.Meta.Service;
using Allabex.Meta.Service.ListCache.Models;
using Microsoft.Extensions.Logging;
using web_core.Models;

namespace web_core.Controllers
{
    /// <summary>
    /// Справочник через кэш списков (прежний вид действий).
    /// </summary>
    public abstract class DictionaryController : DocumentListController<DictionaryController, DictionaryAdapter>
    {
        /// <summary>
        /// Only forwards its dependencies, naming DictionaryController as the derived type, so the
        /// logger's category is the generic base type.
        /// </summary>
        public DictionaryController(DictionaryAdapter outcomeAdapter, DocumentListLoaderTPL<DictionaryAdapter> dataLoader, ListCacheModel listCacheModel,
            ISessionStorage sessionStorage, IUserSessionStorage userSessionStorage, ILogger<DocumentListController<DictionaryController, DictionaryAdapter>> logger)
            : base(outcomeAdapter, dataLoader, listCacheModel, sessionStorage, userSessionStorage, logger)
        {
        }
    }
}
