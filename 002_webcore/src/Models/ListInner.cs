/*
 * Keeps a client's list rows in a server-side cache and serves them back in pages. Init loads rows
 * through the TAdapter adapter and hands them to InitFromOutcome. InitFromOutcome creates the
 * cache through ListCacheModel and stores a SqlCache under the cache id in the client's session
 * storage. Every later method takes that id and looks the cache up for the client. GetRecords
 * turns column filters and sorters into WHERE and ORDER BY text for ListCacheModel.ReadAsync;
 * BuildFilter, BuildCondition and Compare append filter values to one shared list whose positions
 * match the $1, $2 placeholders.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.Exceptions;
using Allabex.Meta.DomainObjects;
using Allabex.Meta.DomainObjects.Adapters;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;
using Allabex.Meta.DomainObjects.Report;
using Allabex.Meta.Service.ListCache.Models;
using Allabex.Meta.Service.ListCache.Primitives;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace web_core.Models
{
    /// <summary>
    /// Списки через кэш: строки списка, загруженные адаптером <typeparamref name="TAdapter"/>, кладутся в кэш
    /// списков (база SqlCache), а клиент читает их страницами, отмечает, фильтрует и сортирует по ключу кэша.
    /// Описание кэша (<see cref="SqlCache"/>) хранится и в сессионном хранилище клиента под ключом кэша.
    /// </summary>
    public static class ListInner<TAdapter> where TAdapter : DocumentListAdapter
    {
        /// <summary>
        /// Загружает список через адаптер и строит его кэш (<paramref name="clientListId"/> — ключ прежнего кэша
        /// клиента, который заменяется). Параметры <paramref name="addInitParams"/> добавляются к параметрам
        /// объекта. Ключ строки — <paramref name="relationColumn"/> или столбец ключа из настроек объекта; строки
        /// с ключами из <paramref name="checkedOnClient"/> (JSON-массив или через запятую) отмечаются.
        /// </summary>
        /// <returns>Кэш, число строк всего и после фильтров, настройки объекта и столбцы списка (без строк).</returns>
        public static async Task<ListResult> Init(UserSession user, ListCacheModel listCacheModel, ISessionStorage sessionStorage, DocumentListIdentifier identifier,
            ILogger logger, string clientListId, string relationColumn, string checkedOnClient, Dictionary<string, ExtColumnFilter> filters, string filtersUnion,
            Sorter[] sort, ReportObjectUser rou, CancellationToken cancellationToken, Dictionary<string, object> addInitParams)
        {
            // The identifier is both changed below and passed to the adapter, so a missing one
            // stops the call with a SoftException before any loading.
            if (identifier == null)
            {
                throw new SoftException("Отсутствуют входные параметры");
            }

            // Extra parameters are written into the caller's identifier object itself, so they
            // also remain in ListResult.Identifier and in any later use of that object.
            if (addInitParams != null)
            {
                foreach (var pair in addInitParams)
                {
                    identifier.AddObjectParameter(pair.Key, pair.Value);
                }
            }

            // Rows come from the adapter with the user's command arguments, and the cache is built
            // from them next.
            var outcome = await user.GetAdapter<TAdapter>().LoadOutcomeAsync(user.CreateCommandArguments(), identifier, cancellationToken);
            // relationColumn becomes the key column, and the link column is left to the object
            // settings. The client's checked ids are parsed into a list so those rows start out
            // checked.
            var result = await InitFromOutcome(user, listCacheModel, sessionStorage, identifier, outcome, logger, clientListId, relationColumn, null,
                SplitIds(checkedOnClient), cancellationToken);
            // The cache itself is unfiltered, so with filters a one-row read is made only to get
            // the count after filters, while totalCount keeps the full count. Example: 100 rows
            // and a filter matching 7 give totalCount 100 and filteredRowsCount 7.
            if (filters != null && filters.Count > 0)
            {
                (_, _, result.filteredRowsCount) = await GetRecords(listCacheModel, user, result.idCache, 0, 1, filters, filtersUnion, sort, cancellationToken);
            }

            return result;
        }

        /// <summary>
        /// Строит кэш списка из уже загруженных строк <paramref name="outcome"/> (<paramref name="clientListId"/> — ключ
        /// прежнего кэша клиента, который заменяется). Ключ строки — <paramref name="idColumn"/> или столбец ключа из
        /// настроек объекта, ссылка — <paramref name="linkColumn"/> или столбец ссылки из настроек; строки с ключами
        /// <paramref name="checkedIds"/> отмечаются.
        /// </summary>
        /// <returns>Кэш, число строк, настройки объекта и столбцы списка (без строк).</returns>
        public static async Task<ListResult> InitFromOutcome(UserSession user, ListCacheModel listCacheModel, ISessionStorage sessionStorage,
            DocumentListIdentifier identifier, DocumentListOutcome outcome, ILogger logger, string clientListId, string idColumn, string linkColumn,
            ICollection<string> checkedIds, CancellationToken cancellationToken)
        {
            // Missing settings become an empty settings object, so the id and link column lookups
            // below still get a value to read.
            var settings = await SchemaInner.GetSettingsAsync(user, identifier.ObjectCode, cancellationToken) ?? new DocumentSettingsOutcome();
            // Only the first table of the outcome is cached.
            var table = outcome.Data.Tables[0];
            // An explicit idColumn wins over the settings. FindColumn matches case-insensitively
            // and returns the table's own spelling, so "docid" resolves to "DocId" when the table
            // has that column, or to null when it has none.
            var keyColumn = FindColumn(table, string.IsNullOrEmpty(idColumn) ? SchemaInner.GetIdColumn(settings) : idColumn);
            // The link column may be missing; the key column then serves as the link when the
            // cache is created.
            var refColumn = FindColumn(table, string.IsNullOrEmpty(linkColumn) ? SchemaInner.GetLinkColumn(settings) : linkColumn);
            if (keyColumn == null)
            {
                throw new SoftException($"В строках списка {identifier.ObjectCode} нет столбца ключа {idColumn ?? SchemaInner.GetIdColumn(settings)}.");
            }

            var cacheArgs = SqlCacheManager.GetCommandArguments(user, null);
            // CreateAsync receives the old cache key together with the rows and the checked ids.
            // The cache is created for user.ClientId, which later lookups pass again.
            var cacheObject = await listCacheModel.CreateAsync(cacheArgs, user.ClientId, identifier.ObjectCode, keyColumn, refColumn ?? keyColumn, table,
                checkedIds, clientListId, cancellationToken);
            // The SqlCache keeps the loaded outcome alongside the cache object, and this
            // descriptor is what the session storage holds under the cache id for this client.
            var cache = new SqlCache(cacheObject) { Outcome = outcome };
            await sessionStorage.PutAsync(user.ClientId, cache.Id, cache);
            logger?.LogDebug("Кэш списка {CacheId} объекта {ObjectCode}: строк {Count}", cache.Id, identifier.ObjectCode, table.Rows.Count);

            // Clone copies only the columns, so DataModel gives the client the list structure
            // while the rows are fetched later by pages from the cache.
            var model = new DataSet();
            model.Tables.Add(table.Clone());
            // All three counts start as the loaded row count; Init overwrites filteredRowsCount
            // when filters are given.
            return new ListResult
            {
                Cache = cache,
                idCache = cache.Id,
                totalCount = table.Rows.Count,
                recordsCount = table.Rows.Count,
                filteredRowsCount = table.Rows.Count,
                Settings = settings,
                DataModel = new DocumentListOutcome { Data = model, ObjectCode = outcome.ObjectCode, Rid = cache.Id, Schema = outcome.Schema },
                Identifier = identifier,
                idColumn = keyColumn,
                checkedColumn = ListCacheModel.CheckedColumn,
                refreshedRecords = new List<string>()
            };
        }

        /// <summary>
        /// Загружает список заново через адаптер, заменяет строки кэша (отметки сохраняются) и возвращает
        /// страницу строк с <paramref name="start"/> (<paramref name="limit"/> 0 — все) и ключи исчезнувших строк.
        /// </summary>
        public static async Task<(List<Dictionary<string, object>> records, List<string> deleted, long totalCount, int recordsCount)> RefreshRecords(
            ListCacheModel listCacheModel, ISessionStorage sessionStorage, UserSession user, string cache, DocumentListIdentifier identifier, long start, int limit,
            CancellationToken cancellationToken, ILogger logger)
        {
            if (identifier == null)
            {
                throw new SoftException("Отсутствуют входные параметры");
            }

            var cacheArgs = SqlCacheManager.GetCommandArguments(user, null);
            // The cache is found by its id and the user's client id before anything is reloaded.
            var cacheObject = await listCacheModel.GetRequiredAsync(cacheArgs, cache, user.ClientId, cancellationToken);
            var outcome = await user.GetAdapter<TAdapter>().LoadOutcomeAsync(user.CreateCommandArguments(), identifier, cancellationToken);
            // ReplaceRowsAsync swaps in the fresh rows and returns the keys of rows that no longer
            // exist; they are returned to the caller as deleted.
            var deleted = await listCacheModel.ReplaceRowsAsync(cacheArgs, cacheObject, outcome.Data.Tables[0], cancellationToken);
            // The page is read without filter or order, so total is the full row count after the
            // refresh.
            var (rows, total) = await listCacheModel.ReadAsync(cacheArgs, cacheObject, start, limit, null, null, null, cancellationToken);
            logger?.LogDebug("Кэш списка {CacheId} обновлён: строк {Count}, удалено {Deleted}", cache, total, deleted.Count);
            var records = ToRecords(rows);
            // recordsCount is the size of this page, not of the list: with 120 rows, start 0 and
            // limit 50, records has 50 entries and totalCount is 120.
            return (records, deleted, total, records.Count);
        }

        /// <summary>
        /// Страница строк кэша с <paramref name="start"/> (<paramref name="limit"/> 0 — все) после фильтров и сортировки.
        /// </summary>
        /// <returns>Строки, число строк всего и число строк после фильтров.</returns>
        public static async Task<(List<Dictionary<string, object>> records, long totalCount, int filteredCount)> GetRecords(ListCacheModel listCacheModel,
            UserSession user, string cache, long start, int limit, Dictionary<string, ExtColumnFilter> filters, string filtersUnion, Sorter[] sort,
            CancellationToken cancellationToken)
        {
            var cacheArgs = SqlCacheManager.GetCommandArguments(user, null);
            var cacheObject = await listCacheModel.GetRequiredAsync(cacheArgs, cache, user.ClientId, cancellationToken);
            // Maps column names to their SQL types. Filters and sorters may only name these
            // columns, and the type decides how a filter value is compared.
            var columns = await listCacheModel.GetColumnsAsync(cacheArgs, cacheObject, cancellationToken);
            // Filter values go into this list in order, and the n-th value is bound to placeholder
            // $n in the WHERE text.
            var values = new List<object>();
            var where = BuildFilter(filters, filtersUnion, columns, values);
            // Drops sorters with no property or with an unknown column, and passes the name taken
            // from columns through Quote. A direction of "desc", in any case and trimmed, gives
            // DESC; anything else gives ASC. Name with "DESC " and Code with null give the quoted
            // Name column DESC, then Code ASC. An empty sort list gives empty text.
            var orderBy = string.Join(", ", (sort ?? Array.Empty<Sorter>())
                .Where(sorter => sorter?.property != null && columns.ContainsKey(sorter.property))
                .Select(sorter => "t." + ListCacheModel.Quote(columns.Keys.First(name => string.Equals(name, sorter.property, StringComparison.OrdinalIgnoreCase)))
                                  + (string.Equals(sorter.direction?.Trim(), "desc", StringComparison.OrdinalIgnoreCase) ? " DESC" : " ASC")));
            // filtered is the number of rows matching the WHERE text, not the page size.
            var (rows, filtered) = await listCacheModel.ReadAsync(cacheArgs, cacheObject, start, limit, where, values, orderBy, cancellationToken);
            // Without a filter, the matching count already is the total; otherwise a second
            // one-row read without filter is made just for its count.
            var total = string.IsNullOrEmpty(where)
                ? filtered
                : (await listCacheModel.ReadAsync(cacheArgs, cacheObject, 0, 1, null, null, null, cancellationToken)).Count;
            return (ToRecords(rows), total, (int)filtered);
        }

        /// <summary>
        /// Отмечает строки кэша с ключами <paramref name="ids"/> (null — все строки) или снимает отметку.
        /// </summary>
        /// <returns>Число изменённых строк.</returns>
        public static async Task<int> SetChecked(ListCacheModel listCacheModel, UserSession user, string cache, List<string> ids, bool isChecked,
            CancellationToken cancellationToken)
        {
            // The cache must belong to the user's client; ids is passed on unchanged to
            // SetCheckedAsync.
            var cacheArgs = SqlCacheManager.GetCommandArguments(user, null);
            var cacheObject = await listCacheModel.GetRequiredAsync(cacheArgs, cache, user.ClientId, cancellationToken);
            return await listCacheModel.SetCheckedAsync(cacheArgs, cacheObject, ids, isChecked, cancellationToken);
        }

        /// <summary>
        /// Ссылки отмеченных строк кэша по порядку.
        /// </summary>
        public static async Task<List<string>> GetCheckedLinks(ListCacheModel listCacheModel, ISessionStorage sessionStorage, UserSession user, string cacheId,
            CancellationToken cancellationToken)
        {
            var cacheArgs = SqlCacheManager.GetCommandArguments(user, null);
            var cacheObject = await listCacheModel.GetRequiredAsync(cacheArgs, cacheId, user.ClientId, cancellationToken);
            // Reads links from the link column recorded when the cache was created. Each value is
            // converted to text with the invariant culture, so numbers do not depend on the server
            // culture.
            var rows = await listCacheModel.GetCheckedAsync(cacheArgs, cacheObject, false, cancellationToken);
            return rows.Rows.Cast<DataRow>().Select(row => Convert.ToString(row[cacheObject.LinkColumn], CultureInfo.InvariantCulture)).ToList();
        }

        /// <summary>
        /// Значения отмеченных строк кэша: [ключ, ссылка] строки. Столбцы ключа и ссылки — из настроек объекта
        /// списка, а при <paramref name="useDocObject"/> — объекта документа режима <paramref name="identifier"/>;
        /// если таких столбцов в кэше нет — столбцы кэша.
        /// </summary>
        public static async Task<List<string[]>> GetCheckedValues(ListCacheModel listCacheModel, ISessionStorage sessionStorage, string clientId, string cacheId,
            UserSession user, ServiceModuleIdentifier identifier, bool useDocObject)
        {
            var cacheArgs = SqlCacheManager.GetCommandArguments(user, null);
            // This lookup uses the clientId argument rather than user.ClientId.
            var cacheObject = await listCacheModel.GetRequiredAsync(cacheArgs, cacheId, clientId);
            // With useDocObject, the column names come from the identifier's object. A null
            // identifier or object code leaves the cache's own columns in place.
            var objCode = useDocObject ? identifier?.ObjectCode : cacheObject.ObjectCode;
            var rows = await listCacheModel.GetCheckedAsync(cacheArgs, cacheObject, false);
            var idColumn = cacheObject.IdColumn;
            var linkColumn = cacheObject.LinkColumn;
            if (!string.IsNullOrWhiteSpace(objCode))
            {
                // FindColumn returns null for an empty name or one missing from the rows, so each
                // ?? falls back in turn. The link column is the identifier's CloseCode if the rows
                // have it, then the settings link column, then the cache's link column.
                idColumn = FindColumn(rows, await SchemaInner.GetIdColumnAsync(objCode, user)) ?? idColumn;
                linkColumn = FindColumn(rows, identifier?.CloseCode) ?? FindColumn(rows, await SchemaInner.GetLinkColumnAsync(objCode, user)) ?? linkColumn;
            }

            return rows.Rows.Cast<DataRow>()
                .Select(row => new[] { Convert.ToString(row[idColumn], CultureInfo.InvariantCulture), Convert.ToString(row[linkColumn], CultureInfo.InvariantCulture) })
                .ToList();
        }

        /// <summary>
        /// Строки таблицы как словари "столбец → значение" (null вместо DBNull).
        /// </summary>
        public static List<Dictionary<string, object>> ToRecords(DataTable table)
        {
            // DBNull becomes null so serialized records carry plain nulls; each dictionary key is
            // the column name as spelled in the table.
            return table.Rows.Cast<DataRow>()
                .Select(row => table.Columns.Cast<DataColumn>().ToDictionary(column => column.ColumnName, column => row[column] == DBNull.Value ? null : row[column]))
                .ToList();
        }

        private static string FindColumn(DataTable table, string name)
        {
            // Case-insensitive lookup that returns the table's spelling; an empty name or a
            // missing column gives null.
            return string.IsNullOrEmpty(name) ? null : table.Columns.Cast<DataColumn>().FirstOrDefault(column => string.Equals(column.ColumnName, name, StringComparison.OrdinalIgnoreCase))?.ColumnName;
        }

        private static List<string> SplitIds(string checkedOnClient)
        {
            // An absent or blank value means no rows are checked.
            if (string.IsNullOrWhiteSpace(checkedOnClient))
            {
                return new List<string>();
            }

            var text = checkedOnClient.Trim();
            // A leading "[" is read as a JSON array whose elements become text, so [12,"a"] gives
            // "12" and "a". Other text is split on commas, trimmed, and empty pieces dropped, so "
            // 1, ,2" gives "1" and "2".
            return text.StartsWith("[")
                ? JsonConvert.DeserializeObject<List<object>>(text).Select(id => Convert.ToString(id, CultureInfo.InvariantCulture)).ToList()
                : text.Split(',').Select(id => id.Trim()).Where(id => id.Length > 0).ToList();
        }

        /// <summary>
        /// Условие на строки кэша t по фильтрам столбцов (значения — в <paramref name="values"/>, $1...).
        /// Фильтр: столбец (по умолчанию — ключ словаря), операция filterType (eq, ne, lt, le, gt, ge, like —
        /// по умолчанию like для строк и eq для прочих), значение filterValue, тип type (numeric, date, boolean,
        /// string), check — только отмеченные строки, userFilter — вложенные фильтры, соединённые userFilterUnion.
        /// Фильтры соединяются <paramref name="union"/> ("and" по умолчанию или "or").
        /// </summary>
        private static string BuildFilter(Dictionary<string, ExtColumnFilter> filters, string union, Dictionary<string, string> columns, List<object> values)
        {
            // No filters give a null condition, which GetRecords takes to mean the matching count
            // is the total count.
            if (filters == null || filters.Count == 0)
            {
                return null;
            }

            // Each filter's dictionary key is its default column, and filters that build nothing
            // are dropped. Each remaining condition is parenthesized so the joining OR cannot
            // regroup the ANDs inside one filter. Two filters a and b with union "or" give (a) OR
            // (b).
            var conditions = filters.Select(pair => BuildCondition(pair.Value, pair.Key, columns, values)).Where(condition => condition != null).ToList();
            return conditions.Count == 0 ? null : string.Join(IsOr(union) ? " OR " : " AND ", conditions.Select(condition => "(" + condition + ")"));
        }

        private static string BuildCondition(ExtColumnFilter filter, string key, Dictionary<string, string> columns, List<object> values)
        {
            if (filter == null)
            {
                return null;
            }

            var parts = new List<string>();
            // check keeps only rows whose checked column is 1, ANDed with the other parts of this
            // filter.
            if (filter.check)
            {
                parts.Add("t." + ListCacheModel.Quote(ListCacheModel.CheckedColumn) + " = 1");
            }

            // Nested filters are built with a null key, so each must name its column itself; a
            // filter without a value adds no comparison.
            var columnName = filter.column ?? key;
            if (!string.IsNullOrEmpty(columnName) && filter.filterValue != null)
            {
                // The column must exist in the cache, matched case-insensitively; an unknown name
                // stops with a SoftException before any SQL text is built for it.
                var column = columns.Keys.FirstOrDefault(name => string.Equals(name, columnName, StringComparison.OrdinalIgnoreCase))
                             ?? throw new SoftException($"Столбец {columnName} фильтра не найден в списке.");
                parts.Add(Compare("t." + ListCacheModel.Quote(column), columns[column], filter, values));
            }

            if (filter.userFilter != null && filter.userFilter.Count > 0)
            {
                // Nested filters are joined by their own userFilterUnion and wrapped as one part,
                // then ANDed with check and the column comparison.
                var nested = filter.userFilter.Select(inner => BuildCondition(inner, null, columns, values)).Where(condition => condition != null).ToList();
                if (nested.Count > 0)
                {
                    parts.Add("(" + string.Join(IsOr(filter.userFilterUnion) ? " OR " : " AND ", nested.Select(condition => "(" + condition + ")")) + ")");
                }
            }

            // A filter with no check, no value and no nested conditions yields null and is skipped
            // by its caller.
            return parts.Count == 0 ? null : string.Join(" AND ", parts);
        }

        private static string Compare(string column, string sqlType, ExtColumnFilter filter, List<object> values)
        {
            // An explicit type wins. When it is empty, the column's SQL type from the cache
            // decides, so an integer column compares numerically even if the client sends no type.
            var type = (filter.type ?? string.Empty).ToLowerInvariant();
            var isNumeric = type == "numeric" || type == "number" || type == "int" || (type.Length == 0 && (sqlType == "integer" || sqlType == "bigint" || sqlType == "smallint" || sqlType == "numeric" || sqlType == "double precision" || sqlType == "real"));
            var isDate = type == "date" || type == "datetime" || (type.Length == 0 && (sqlType == "date" || sqlType.StartsWith("timestamp")));
            var isBoolean = type == "boolean" || type == "bool" || (type.Length == 0 && sqlType == "boolean");
            // Without filterType, numbers, dates and booleans compare with eq and everything else
            // with like.
            var operation = (filter.filterType ?? (isNumeric || isDate || isBoolean ? "eq" : "like")).Trim().ToLowerInvariant();
            if (operation == "like" || operation == "string")
            {
                // Backslash is escaped first, then % and _, so the client's wildcards match
                // literally under PostgreSQL's default LIKE escape. The value is wrapped in % for
                // a substring match: 5%_a becomes %5\%\_a%.
                values.Add("%" + filter.filterValue.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%");
                // The column is cast to text and ILIKE ignores case; the placeholder number is the
                // position of the value just added.
                return $"{column}::text ILIKE ${values.Count}";
            }

            object value;
            try
            {
                // Numbers accept a comma as decimal separator, so "1,5" parses as 1.5, and dates
                // are read in the ru-RU day.month.year order. A boolean is true for "1"; otherwise
                // bool.Parse must accept the text ("true" or "false" in any case), so "0" fails.
                // Other types keep the raw string.
                value = isNumeric ? decimal.Parse(filter.filterValue.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture)
                    : isDate ? DateTime.Parse(filter.filterValue, CultureInfo.GetCultureInfo("ru-RU"))
                    : isBoolean ? (object)(filter.filterValue == "1" || bool.Parse(filter.filterValue))
                    : filter.filterValue;
            }
            catch (FormatException ex)
            {
                // A value that fails to parse becomes a SoftException naming the value, with the
                // parse error kept as inner exception.
                throw new SoftException($"Неверное значение фильтра '{filter.filterValue}' столбца {filter.column}.", ex);
            }

            // The value is added before the operator is checked, and its 1-based position in the
            // list becomes its placeholder: the third value is bound as $3.
            values.Add(value);
            // Word and symbol forms are both accepted; any other operation, such as "in", stops
            // with a SoftException.
            var sqlOperator = operation switch
            {
                "eq" or "=" => "=",
                "ne" or "<>" => "<>",
                "lt" or "<" => "<",
                "le" or "<=" => "<=",
                "gt" or ">" => ">",
                "ge" or ">=" => ">=",
                _ => throw new SoftException($"Неизвестная операция фильтра '{filter.filterType}'.")
            };
            // Typed comparisons bind the parsed value; other columns are compared as text against
            // the string.
            return isNumeric || isDate || isBoolean ? $"{column} {sqlOperator} ${values.Count}" : $"{column}::text {sqlOperator} ${values.Count}";
        }

        private static bool IsOr(string union)
        {
            // Only "or", trimmed and in any case, selects OR; null or any other text means AND.
            return string.Equals(union?.Trim(), "or", StringComparison.OrdinalIgnoreCase);
        }
    }
}
