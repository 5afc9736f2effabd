using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Meta.DomainObjects.Adapters;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;
using Allabex.Meta.Service.ListCache.Models;
using Microsoft.Extensions.Logging;
using web_core.Attributes;
using web_core.Models;

namespace web_core.Controllers
{
    /// <summary>
    /// Список через кэш списков (<see cref="ListInner{TAdapter}"/>): производный контроллер строит кэш своим
    /// Init, а этот даёт чтение страниц с фильтрами и сортировкой, отметку строк, обновление и закрытие кэша.
    /// Действия базы уступают одноимённым действиям производного контроллера.
    /// </summary>
    public abstract class ListController : BaseController<ListController>
    {
        protected ListController(ListCacheModel listCacheModel, ISessionStorage sessionStorage, IUserSessionStorage userSessionStorage,
            ILogger<ListController> logger, DocumentListSchemaAdapter documentListSchemaAdapter, DocumentListAdapter adapter)
            : base(logger, userSessionStorage)
        {
            ListCacheModel = listCacheModel;
            SessionStorage = sessionStorage;
            DocumentListSchemaAdapter = documentListSchemaAdapter;
            Adapter = adapter;
        }

        /// <summary>
        /// Кэш списков.
        /// </summary>
        protected ListCacheModel ListCacheModel { get; }

        /// <summary>
        /// Сессионное хранилище клиента (описания его кэшей).
        /// </summary>
        protected ISessionStorage SessionStorage { get; }

        /// <summary>
        /// Адаптер схемы списка.
        /// </summary>
        protected DocumentListSchemaAdapter DocumentListSchemaAdapter { get; }

        /// <summary>
        /// Адаптер строк списка.
        /// </summary>
        protected DocumentListAdapter Adapter { get; }

        /// <summary>
        /// Загружает список заново (через адаптер списка документов) и возвращает страницу строк кэша
        /// и ключи исчезнувших строк.
        /// </summary>
        [MostDerivedAction]
        public virtual async Task<object> Refresh(CancellationToken cancelToken, string cache, DocumentListIdentifier identifier, long start, int limit)
        {
            var (records, deleted, totalCount, recordsCount) = await ListInner<DocumentListAdapter>.RefreshRecords(ListCacheModel, SessionStorage, UserSession, cache, identifier, start, limit, cancelToken, Logger);
            return new { success = true, records, deleted, totalCount, recordsCount };
        }

        /// <summary>
        /// Страница строк кэша с <paramref name="start"/> (<paramref name="limit"/> 0 — все) после фильтров
        /// столбцов и сортировки.
        /// </summary>
        [MostDerivedAction]
        public async Task<object> GetRecords(CancellationToken cancelToken, string cache, long start = 0, int limit = 0,
            Dictionary<string, ExtColumnFilter> filters = null, string filtersUnion = null, Sorter[] sort = null)
        {
            var (records, totalCount, filteredCount) = await ListInner<DocumentListAdapter>.GetRecords(ListCacheModel, UserSession, cache, start, limit, filters, filtersUnion, sort, cancelToken);
            return new { success = true, records, totalCount, filteredCount };
        }

        /// <summary>
        /// Отмечает строки кэша с ключами <paramref name="ids"/> (без ключей — все строки) или снимает отметку.
        /// </summary>
        [MostDerivedAction]
        public async Task<object> Check(CancellationToken cancelToken, string cache, List<string> ids = null, bool isChecked = true)
        {
            var changed = await ListInner<DocumentListAdapter>.SetChecked(ListCacheModel, UserSession, cache, ids == null || ids.Count == 0 ? null : ids, isChecked, cancelToken);
            return new { success = true, changed };
        }

        /// <summary>
        /// Удаляет кэш списка клиента.
        /// </summary>
        [MostDerivedAction]
        public async Task<object> Close(CancellationToken cancelToken, string cache)
        {
            var removed = await ListCacheModel.DropAsync(SqlCacheManager.GetCommandArguments(UserSession, null), cache, UserSession.ClientId, cancelToken);
            if (removed)
            {
                await SessionStorage.RemoveAsync(UserSession.ClientId, cache);
            }

            return new { success = removed };
        }
    }
}
