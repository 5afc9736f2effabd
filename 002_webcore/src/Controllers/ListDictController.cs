using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Exceptions;
using Allabex.Meta.DomainObjects.Adapters;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;
using Allabex.Meta.DomainObjects.Report;
using Allabex.Meta.Service.ListCache.Models;
using Microsoft.Extensions.Logging;
using web_core.Attributes;
using web_core.Models;

namespace web_core.Controllers
{
    /// <summary>
    /// Справочник через кэш списков: загрузка справочника в кэш, проверка значения по справочнику и обновление.
    /// </summary>
    public abstract class ListDictController : ListController
    {
        protected ListDictController(ListCacheModel listCacheModel, ISessionStorage sessionStorage, IUserSessionStorage userSessionStorage,
            ILogger<ListController> logger, DocumentListSchemaAdapter documentListSchemaAdapter, DictionaryAdapter adapter)
            : base(listCacheModel, sessionStorage, userSessionStorage, logger, documentListSchemaAdapter, adapter)
        {
        }

        /// <summary>
        /// Загружает справочник в кэш. Имя своей процедуры справочника (FilterData.SPName) заменяется настоящим
        /// (<see cref="DictHelper.AdjustCustomServProc"/>); <paramref name="AddModes"/> и <paramref name="addInitParams"/>
        /// добавляются к параметрам объекта.
        /// </summary>
        [MostDerivedAction]
        public async Task<ListResult> Init(CancellationToken token, DictionaryIdentifier identifier, Dictionary<string, object> AddModes = null,
            Dictionary<string, object> addInitParams = null, string relationColumn = null, ReportObjectUser rou = null, string checkedOnClient = null,
            Dictionary<string, ExtColumnFilter> filters = null, string filtersUnion = null, Sorter[] sort = null, string clientListId = null)
        {
            Prepare(identifier, AddModes);
            return await ListInner<DictionaryAdapter>.Init(UserSession, ListCacheModel, SessionStorage, identifier, Logger, clientListId, relationColumn,
                checkedOnClient, filters, filtersUnion, sort, rou, token, addInitParams);
        }

        /// <summary>
        /// Проверяет значение по справочнику: загружает строки справочника по идентификатору (строка поиска,
        /// ссылки, параметры) без кэша.
        /// </summary>
        /// <returns>success — строки есть; строки и их число.</returns>
        [MostDerivedAction]
        public async Task<object> Valid(CancellationToken cancellationToken, DictionaryIdentifier identifier, Dictionary<string, object> AddModes = null,
            Dictionary<string, object> addInitParams = null)
        {
            Prepare(identifier, AddModes);
            foreach (var pair in addInitParams ?? new Dictionary<string, object>())
            {
                identifier.AddObjectParameter(pair.Key, pair.Value);
            }

            var outcome = await GetAdapter<DictionaryAdapter>().LoadOutcomeAsync(CreateCommandArguments(), identifier, cancellationToken);
            var records = ListInner<DictionaryAdapter>.ToRecords(outcome.Data.Tables[0]);
            return new { success = records.Count > 0, records, totalCount = records.Count };
        }

        /// <summary>
        /// Загружает справочник заново в его кэш и возвращает страницу строк с <paramref name="offset"/>
        /// (<paramref name="limit"/> 0 — все) и ключи исчезнувших строк.
        /// </summary>
        [MostDerivedAction]
        public object Refresh(CancellationToken cancellationToken, string cache, DictionaryIdentifier identifier, long offset = 0, int limit = 0,
            Dictionary<string, object> addInitParams = null)
        {
            Prepare(identifier, addInitParams);
            var (records, deleted, totalCount, recordsCount) = ListInner<DictionaryAdapter>
                .RefreshRecords(ListCacheModel, SessionStorage, UserSession, cache, identifier, offset, limit, cancellationToken, Logger)
                .GetAwaiter().GetResult();
            return new { success = true, records, deleted, totalCount, recordsCount };
        }

        private void Prepare(DictionaryIdentifier identifier, Dictionary<string, object> parameters)
        {
            if (identifier == null)
            {
                throw new SoftException(NO_PARAMS_EXCEPTION_MESSAGE);
            }

            if (!string.IsNullOrEmpty(identifier.FilterData?.SPName))
            {
                DictHelper.AdjustCustomServProc(identifier, UserSession);
            }

            foreach (var pair in parameters ?? new Dictionary<string, object>())
            {
                identifier.AddObjectParameter(pair.Key, pair.Value);
            }
        }
    }
}
