/*
 * Serves object lists, stored link sets and per-record access rights. LoadAsync picks a validated
 * list function, either FilterData.SPName or the object's ListProc, and passes it one JSON
 * argument built by ToJsonParameters. It filters the result in SQL by explicit links and by an
 * @SRID link set held in dbo.sys_links. It then applies the search text in memory and builds the
 * schema from the resulting table. InsertSysLinksAsync writes the link sets that @SRID refers to.
 * SetAccessAsync adds and removes dbo.record_access rows inside one transaction on a single
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.Exceptions;
using Allabex.Meta.DomainObjects.OutcomeFilters;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;
using Npgsql;

namespace Allabex.Meta.DomainObjects.Adapters
{
    /// <summary>
    /// Список объекта: строки функции списка объекта (или своей процедуры FilterData.SPName),
    /// ограниченные ссылками, набором ссылок @SRID и строкой поиска; наборы ссылок; права на записи.
    /// </summary>
    public class DocumentListAdapter : MetaObjectAdapter
    {
        /// <summary>
        /// Имя параметра объекта с ключом набора ссылок (см. <see cref="InsertSysLinksAsync"/>).
        /// </summary>
        public const string SridParameter = "@SRID";

        /// <summary>
        /// Загружает строки списка. Процедура — FilterData.SPName (проверенная), иначе функция списка
        /// объекта; она получает входные параметры FilterData и параметры объекта одним JSON. Строки
        /// ограничиваются ссылками <see cref="DocumentListIdentifier.Links"/> и набором @SRID по столбцу
        /// ссылки объекта, затем строкой поиска FilterData.SearchText.
        /// </summary>
        /// <exception cref="SoftException">Не указан или не найден объект, у объекта нет функции списка,
        /// недопустимая процедура.</exception>
        public virtual async Task<DocumentListOutcome> LoadOutcomeAsync(CommandArguments args, DocumentListIdentifier identifier, CancellationToken cancellationToken = default)
        {
            if (identifier == null)
            {
                // A missing identifier is reported as a SoftException, not an argument exception.
                throw new SoftException("Не указан идентификатор списка.");
            }

            var filterData = identifier.FilterData;
            string procedure;
            string closeCode;
            if (!string.IsNullOrWhiteSpace(filterData?.SPName))
            {
                // With a custom procedure, the object is read only for its close code. If
                // ReadObjectAsync returns null, the close code falls back to link below.
                procedure = await AssertProcedureAsync(args, filterData.SPName, cancellationToken);
                closeCode = (await ReadObjectAsync(args, identifier.ObjectCode, cancellationToken))?.CloseCode;
            }
            else
            {
                // Without a custom procedure, the object must exist and have a list function.
                var info = await GetObjectAsync(args, identifier.ObjectCode, cancellationToken);
                if (string.IsNullOrWhiteSpace(info.ListProc))
                {
                    throw new SoftException($"У объекта {info.ObjectCode} нет списка.");
                }

                procedure = await AssertProcedureAsync(args, info.ListProc, cancellationToken);
                closeCode = info.CloseCode;
            }

            // The close code names the result column that is compared with links and @SRID; it
            // defaults to link.
            closeCode = string.IsNullOrWhiteSpace(closeCode) ? "link" : closeCode;

            var parameters = new Dictionary<string, object>();
            if (identifier.Values != null)
            {
                // Values reaches the function only through this dictionary, which is handed to
                // ToJsonParameters under the @Values key.
                parameters["@Values"] = identifier.Values;
            }

            // The JSON argument is always $1. Each condition below appends its value and refers to
            // it by the new count, so when both are present the links are $2 and the SRID is $3.
            var values = new List<object> { ToJsonParameters(filterData?.SPInputParams, identifier.ObjectParameters, parameters) };
            var conditions = new List<string>();
            if (identifier.Links != null)
            {
                // Null links are dropped. A non-null but empty Links array returns no rows,
                // because ANY over an empty array is false.
                values.Add(identifier.Links.Where(link => link != null).ToArray());
                conditions.Add($"t.{QuoteName(closeCode)}::text = ANY (${values.Count})");
            }

            // An @SRID key with a null value adds no condition.
            if (identifier.ObjectParameters != null && identifier.ObjectParameters.TryGetValue(SridParameter, out var srid) && srid != null)
            {
                values.Add(Convert.ToString(srid));
                // Only links stored under this key by InsertSysLinksAsync remain.
                conditions.Add($"t.{QuoteName(closeCode)}::text IN (SELECT s.link FROM dbo.sys_links s WHERE s.srid = ${values.Count})");
            }

            // The procedure name from AssertProcedureAsync is placed into the text; all other
            // values go as parameters.
            var sql = new StringBuilder($"SELECT t.* FROM {procedure}($1::jsonb) t");
            if (conditions.Count > 0)
            {
                sql.Append(" WHERE ").Append(string.Join(" AND ", conditions));
            }

            DataSet data;
            try
            {
                data = await DataProvider.GetDataSetAsync(Query(args, values.ToArray()), CommandType.Text, sql.ToString(), cancellationToken);
            }
            catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UndefinedColumn)
            {
                // A close code column missing from the function's result fails as an undefined
                // column and is reported in terms of the list and the column.
                throw new SoftException($"В строках списка {procedure} нет столбца ссылки {closeCode}.", ex);
            }

            // If no result set comes back, an empty table is added so the search and schema steps
            // still have a table.
            var table = data.Tables.Count > 0 ? data.Tables[0] : data.Tables.Add("Table");
            // Search text applies only when FilterData is a DocumentListFilterData. It runs after
            // the SQL filters, on the rows already fetched.
            ApplySearchText(table, (filterData as DocumentListFilterData)?.SearchText);

            return new DocumentListOutcome
            {
                Data = data,
                ObjectCode = identifier.ObjectCode,
                Schema = BuildSchema(table)
            };
        }

        /// <summary>
        /// Записывает набор ссылок под ключом <paramref name="guid"/>; список, загруженный с параметром
        /// @SRID = ключ, показывает только эти строки. Повторы ссылок пропускаются.
        /// </summary>
        public virtual async Task<InsertSysLinksResult> InsertSysLinksAsync(CommandArguments args, Guid guid, List<string> links, CancellationToken cancellationToken = default)
        {
            var key = guid.ToString();
            // Blank links are dropped, the rest are trimmed and duplicates removed, so [" 5", "5",
            // ""] becomes ["5"]. ON CONFLICT DO NOTHING also skips links already stored, so Count
            // is the number of rows actually inserted.
            var distinct = (links ?? new List<string>()).Where(link => !string.IsNullOrWhiteSpace(link)).Select(link => link.Trim()).Distinct().ToArray();
            var count = await DataProvider.ExecuteNonQueryAsync(Query(args, key, distinct), CommandType.Text,
                "INSERT INTO dbo.sys_links (srid, link) SELECT $1, l FROM unnest($2::text[]) AS l ON CONFLICT DO NOTHING",
                cancellationToken);
            return new InsertSysLinksResult { GuidResult = key, Count = count };
        }

        /// <summary>
        /// Права на записи объекта: аргументы [код объекта, набор записей rid, добавляемые пользователи,
        /// удаляемые пользователи, режим доступа]. Добавление и удаление выполняются в одной транзакции.
        /// </summary>
        /// <returns>Неудача с сообщением, если не указан объект, набор записей или режим, или объект не найден.</returns>
        public virtual async Task<SaveResult> SetAccessAsync(CommandArguments args, CancellationToken cancellationToken = default)
        {
            // Missing trailing arguments give null or empty arrays. The user lists accept any
            // non-string sequence of values that convert to int.
            var arguments = args.Arguments ?? Array.Empty<object>();
            var objCode = arguments.Length > 0 ? arguments[0] as string : null;
            var rid = arguments.Length > 1 ? Convert.ToString(arguments[1]) : null;
            var insLinks = arguments.Length > 2 ? ToIntArray(arguments[2]) : Array.Empty<int>();
            var delLinks = arguments.Length > 3 ? ToIntArray(arguments[3]) : Array.Empty<int>();
            var mode = arguments.Length > 4 ? arguments[4] as string : null;

            if (string.IsNullOrWhiteSpace(objCode) || string.IsNullOrWhiteSpace(rid) || string.IsNullOrWhiteSpace(mode))
            {
                // Validation failures return a SaveResult with true and a message instead of
                // throwing; success below uses false.
                return new SaveResult(true, "Не указаны объект, набор записей или режим доступа.");
            }

            // The object code from metadata is written, not the argument as passed.
            var info = await ReadObjectAsync(args, objCode, cancellationToken);
            if (info == null)
            {
                return new SaveResult(true, $"Объект {objCode} не найден.");
            }

            // Both statements run on one connection and transaction. If either throws, the
            // transaction is disposed without reaching CommitAsync.
            await using (var connection = await DataProvider.GetOpenConnectionAsync(args, cancellationToken))
            await using (var transaction = await connection.BeginTransactionAsync(cancellationToken))
            {
                var dataAccess = DataProvider.ResolveDataAccess(args);
                int inserted;
                int deleted;
                // Existing grants are skipped by ON CONFLICT DO NOTHING, so inserted counts only
                // new rows.
                await using (var command = dataAccess.CreateCommand(connection, transaction, CommandType.Text,
                                 "INSERT INTO dbo.record_access (obj_code, rid, uid, mode) SELECT $1, $2, u, $3 FROM unnest($4::integer[]) AS u ON CONFLICT DO NOTHING",
                                 new object[] { info.ObjectCode, rid, mode, insLinks }))
                {
                    inserted = await command.ExecuteNonQueryAsync(cancellationToken);
                }

                // Only rows for this object, record set and mode are deleted; users in delLinks
                // with no such row are ignored.
                await using (var command = dataAccess.CreateCommand(connection, transaction, CommandType.Text,
                                 "DELETE FROM dbo.record_access WHERE obj_code = $1 AND rid = $2 AND mode = $3 AND uid = ANY ($4::integer[])",
                                 new object[] { info.ObjectCode, rid, mode, delLinks }))
                {
                    deleted = await command.ExecuteNonQueryAsync(cancellationToken);
                }

                await transaction.CommitAsync(cancellationToken);
                return new SaveResult(false, $"Права сохранены: добавлено {inserted}, удалено {deleted}.");
            }
        }

        /// <summary>
        /// Оставляет строки, в текстовом значении какого-либо столбца которых есть <paramref name="searchText"/>
        /// (без учёта регистра).
        /// </summary>
        protected static void ApplySearchText(DataTable table, string searchText)
        {
            // A blank search leaves the table as it is.
            if (string.IsNullOrWhiteSpace(searchText))
            {
                return;
            }

            var text = searchText.Trim();
            // The rows are copied to a list first, because removing from table.Rows while looping
            // over it would throw.
            foreach (var row in table.Rows.Cast<DataRow>().ToList())
            {
                // A row stays if the Convert.ToString form of any non-null value contains the
                // text, ignoring case. For example, the search "ab" keeps a row that has "xABy" in
                // any column.
                if (!row.ItemArray.Any(value => value != null && value != DBNull.Value
                                                && Convert.ToString(value).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    table.Rows.Remove(row);
                }
            }

            // Marks the remaining rows as unchanged once the filtering is done.
            table.AcceptChanges();
        }

        private static int[] ToIntArray(object value)
        {
            // An int sequence is copied as is. Any other non-string sequence converts each item
            // with Convert.ToInt32, which throws on non-numeric items. A string or a single value
            // gives an empty array.
            return value is IEnumerable<int> ints ? ints.ToArray()
                : value is System.Collections.IEnumerable items && !(value is string) ? items.Cast<object>().Select(Convert.ToInt32).ToArray()
                : Array.Empty<int>();
        }
    }
}
