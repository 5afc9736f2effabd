/*
 * Provides the Init, Valid and Refresh list actions for a derived controller that works through a
 * document-list adapter. Init and Valid first run Prepare on the identifier, which rejects a null
 * identifier, adds the extra parameters and sets the search text. They then load rows through
 * DataLoader with the outcome adapter. Init builds a list cache from the outcome, while Valid only
 * turns the first result table into records. Refresh needs an existing cache: it updates row
 * marks, then reads every row after filters and sorting. Each action carries MostDerivedAction, so
 * a same-named action in the derived controller is chosen instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Exceptions;
using Allabex.Meta.DomainObjects;
using Allabex.Meta.DomainObjects.Adapters;
using Allabex.Meta.DomainObjects.OutcomeFilters;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;
using Allabex.Meta.Service;
using Allabex.Meta.Service.ListCache.Models;
using Microsoft.Extensions.Logging;
using web_core.Attributes;
using web_core.Models;
using static Allabex.Meta.Service.ListCache.Models.QueryModelCommon;

namespace web_core.Controllers
{
    /// <summary>
    /// Список документов через кэш списков (прежний вид действий): загрузка с ходом загрузки через
    /// <see cref="DocumentListLoaderTPL{TAdapter}"/>, проверка значения и чтение строк с фильтрами.
    /// Действия базы уступают одноимённым действиям производного контроллера.
    /// </summary>
    public abstract class DocumentListController<TController, TOutcomeAdapter> : BaseController<TController, TOutcomeAdapter>
        where TController : DocumentListController<TController, TOutcomeAdapter>
        where TOutcomeAdapter : DocumentListAdapter
    {
        /// <summary>
        /// The adapter, logger and user session storage go to the base class. The loader, cache
        /// model and session storage are kept here for the three actions.
        /// </summary>
        protected DocumentListController(TOutcomeAdapter outcomeAdapter, DocumentListLoaderTPL<TOutcomeAdapter> dataLoader, ListCacheModel listCacheModel,
            ISessionStorage sessionStorage, IUserSessionStorage userSessionStorage, ILogger<DocumentListController<TController, TOutcomeAdapter>> logger)
            : base(outcomeAdapter, logger, userSessionStorage)
        {
            DataLoader = dataLoader;
            ListCacheModel = listCacheModel;
            SessionStorage = sessionStorage;
        }

        protected DocumentListLoaderTPL<TOutcomeAdapter> DataLoader { get; }

        protected ListCacheModel ListCacheModel { get; }

        protected ISessionStorage SessionStorage { get; }

        /// <summary>
        /// Загружает список (ход загрузки — клиенту <paramref name="signalRRid"/>) и строит его кэш, заменяя прежний
        /// кэш клиента <paramref name="cache"/>. <paramref name="AddModes"/> и <paramref name="addInitParams"/> добавляются
        /// к параметрам объекта, <paramref name="customFilter"/> — строка поиска; ключ строки — <paramref name="idProperty"/>
        /// (или из настроек объекта), <paramref name="relationColumn"/> — столбец ссылки. Строки, отмеченные у клиента
        /// (<paramref name="checkedOnClient"/>: ключ → 1), отмечаются. <paramref name="withRecords"/> — вернуть и строки
        /// (ListOutcome). Столбцы <paramref name="noCacheColumns"/> и вариант <paramref name="rou"/> грузятся вместе со
        /// строками списка.
        /// </summary>
        [MostDerivedAction]
        public async Task<ListResult> Init(CancellationToken token, DocumentListIdentifier identifier, SqlCache cache, string signalRRid,
            Dictionary<string, object> AddModes, Dictionary<object, int> checkedOnClient, string relationColumn, List<string> noCacheColumns,
            string idProperty, string customFilter, string rou = null, Dictionary<string, object> addInitParams = null, bool withRecords = false)
        {
            Prepare(identifier, AddModes, customFilter);
            // These parameters are added after the AddModes that Prepare has already applied, so
            // they follow them on the identifier.
            foreach (var pair in addInitParams ?? new Dictionary<string, object>())
            {
                identifier.AddObjectParameter(pair.Key, pair.Value);
            }

            // A null signalRRid keeps the value the controller already holds instead of clearing
            // it.
            SignalRRid = signalRRid ?? SignalRRid;
            var args = CreateCommandArguments();
            var outcome = await DataLoader.LoadAsync(OutcomeAdapter, args, identifier, Handler, token);
            // A null cache passes a null id. Only the keys the client marked with 1 are passed as
            // checked rows.
            var result = await ListInner<TOutcomeAdapter>.InitFromOutcome(UserSession, ListCacheModel, SessionStorage, identifier, outcome, Logger, cache?.Id,
                idProperty, relationColumn, CheckedIds(checkedOnClient), token);
            // The raw outcome is attached only on request, so by default the result carries just
            // the cache description.
            if (withRecords)
            {
                result.ListOutcome = outcome;
            }

            return result;
        }

        /// <summary>
        /// Проверяет значение по списку: строки списка по идентификатору (строка поиска, ссылки, параметры) без кэша.
        /// </summary>
        [MostDerivedAction]
        public async Task<object> Valid(CancellationToken cancellationToken, DocumentListIdentifier identifier, string signalRRid,
            Dictionary<string, object> AddModes, string idProperty)
        {
            Prepare(identifier, AddModes, null);
            SignalRRid = signalRRid ?? SignalRRid;
            var outcome = await DataLoader.LoadAsync(OutcomeAdapter, CreateCommandArguments(), identifier, Handler, cancellationToken);
            // Only the first table of the outcome is read; further tables are ignored.
            var records = ListInner<TOutcomeAdapter>.ToRecords(outcome.Data.Tables[0]);
            // success means at least one row matched. totalCount is that same row count, and
            // idProperty is echoed back to the caller.
            return new { success = records.Count > 0, records, totalCount = records.Count, idProperty };
        }

        /// <summary>
        /// Отмечает строки кэша по <paramref name="checkedOnClient"/> (ключ → 1 или 0) и возвращает все его строки
        /// после фильтров (<paramref name="filters"/> — JSON словаря фильтров столбцов) и сортировки.
        /// </summary>
        [MostDerivedAction]
        public async Task<object> Refresh(CancellationToken cancelToken, DocumentListIdentifier identifier, SqlCache cache, string filters,
            string filtersUnion, QueryModelCommon.Sorter[] sorters, string signalRRid, Dictionary<string, object> AddModes, Dictionary<object, int> checkedOnClient,
            List<string> noCacheColumns, string customFilter, string idProperty, string rou)
        {
            // Refresh only reads an existing cache, so a missing cache or an empty cache id is
            // rejected before any work.
            if (cache == null || string.IsNullOrEmpty(cache.Id))
            {
                throw new SoftException(NO_PARAMS_EXCEPTION_MESSAGE);
            }

            if (checkedOnClient != null && checkedOnClient.Count > 0)
            {
                // Grouping on value == 1 gives at most two groups. For example, {a:1, b:0, c:1}
                // becomes SetChecked([a,c], true) and then SetChecked([b], false). Any value other
                // than 1 counts as unchecked.
                foreach (var group in checkedOnClient.GroupBy(pair => pair.Value == 1))
                {
                    await ListInner<TOutcomeAdapter>.SetChecked(ListCacheModel, UserSession, cache.Id,
                        group.Select(pair => Convert.ToString(pair.Key, CultureInfo.InvariantCulture)).ToList(), group.Key, cancelToken);
                }
            }

            var columnFilters = GetExtColumnFilter(filters);
            // Null sorters give a null sort, and the cache then keeps its own order.
            var sort = sorters?.Select(sorter => new web_core.Sorter { property = sorter.property, direction = sorter.direction }).ToArray();
            // Start 0 and limit 0 ask for all rows of the cache rather than a single page.
            var (records, totalCount, filteredCount) = await ListInner<TOutcomeAdapter>.GetRecords(ListCacheModel, UserSession, cache.Id, 0, 0, columnFilters,
                filtersUnion, sort, cancelToken);
            return new { success = true, records, totalCount, filteredCount };
        }

        private static Dictionary<string, ExtColumnFilter> GetExtColumnFilter(string filters)
        {
            // A blank or whitespace filters string means no column filters at all (null), so the
            // JSON is not parsed.
            return string.IsNullOrWhiteSpace(filters) ? null : Allabex.Core.Serialization.Json.JavaScriptDeserializer.DeserializeFromJson<Dictionary<string, ExtColumnFilter>>(filters);
        }

        private static List<string> CheckedIds(Dictionary<object, int> checkedOnClient)
        {
            // Only keys with value 1 count as checked. A null dictionary gives an empty list,
            // which marks no rows.
            return checkedOnClient?.Where(pair => pair.Value == 1).Select(pair => Convert.ToString(pair.Key, CultureInfo.InvariantCulture)).ToList() ?? new List<string>();
        }

        private static void Prepare(DocumentListIdentifier identifier, Dictionary<string, object> addModes, string customFilter)
        {
            if (identifier == null)
            {
                throw new SoftException(NO_PARAMS_EXCEPTION_MESSAGE);
            }

            foreach (var pair in addModes ?? new Dictionary<string, object>())
            {
                identifier.AddObjectParameter(pair.Key, pair.Value);
            }

            // Search text is set only when it is non-blank and the identifier's filter data is a
            // DocumentListFilterData. Otherwise the customFilter value is dropped without error.
            if (!string.IsNullOrWhiteSpace(customFilter) && identifier.FilterData is DocumentListFilterData listFilter)
            {
                listFilter.SearchText = customFilter;
            }
        }
    }
}
