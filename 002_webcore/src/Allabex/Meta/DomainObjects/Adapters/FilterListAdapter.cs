/*
 * Reads, saves and deletes saved list filters in dbo.list_filter. Reading and saving are limited
 * to the session's database user through dbo.user_id. Saving handles every row of the incoming
 * table in one transaction, then re-reads the filters of all touched objects with the same query
 * used for loading. Deletion instead takes the user id from the call arguments.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.Exceptions;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;

namespace Allabex.Meta.DomainObjects.Adapters
{
    /// <summary>
    /// Сохранённые фильтры списков пользователя (dbo.list_filter; пользователь — dbo.user_id(login)).
    /// </summary>
    public class FilterListAdapter : MetaObjectAdapter
    {
        /// <summary>
        /// $1 is an array of already upper-cased object codes compared with upper(obj_code), and a
        /// null $2 returns filters of every name.
        /// </summary>
        private const string SelectFilters =
            "SELECT link, obj_code, name, filters, filter_union, filter_any, modified FROM dbo.list_filter " +
            "WHERE uid = dbo.user_id(session_user::text) AND upper(obj_code) = ANY ($1::text[]) AND ($2::text IS NULL OR name = $2) ORDER BY name, link";

        /// <summary>
        /// Фильтры пользователя для объекта (и имени, если задано).
        /// </summary>
        /// <exception cref="SoftException">Не указан объект.</exception>
        public virtual async Task<RelationalOutcome> LoadOutcomeAsync(CommandArguments args, FilterListIdentifier identifier, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(identifier?.ObjectCode))
            {
                throw new SoftException("Не указан код объекта фильтров.");
            }

            // The name is passed untrimmed and compared exactly; a null name lists all of the
            // user's filters for the object.
            return new RelationalOutcome(await DataProvider.GetDataSetAsync(
                Query(args, new[] { identifier.ObjectCode.Trim().ToUpperInvariant() }, identifier.Name), CommandType.Text, SelectFilters, cancellationToken));
        }

        /// <summary>
        /// Сохраняет фильтры из первой таблицы аргумента-DataSet (столбцы obj_code, name, filters,
        /// filter_union, filter_any и, для изменения сохранённого, link) и возвращает обновлённый список
        /// фильтров этих объектов. Фильтр с тем же именем у объекта заменяется.
        /// </summary>
        /// <exception cref="SoftException">Нет строк, не указан объект или имя, фильтр для изменения не найден.</exception>
        public virtual async Task<RelationalOutcome> SaveFilterAndRefreshListAsync(CommandArguments args, CancellationToken cancellationToken = default)
        {
            // A first argument that is not a DataSet, or a DataSet with no tables or no rows, ends
            // in the same error.
            var data = args.Arguments?.FirstOrDefault() as DataSet;
            var table = data != null && data.Tables.Count > 0 ? data.Tables[0] : null;
            if (table == null || table.Rows.Count == 0)
            {
                throw new SoftException("Нет данных фильтра для сохранения.");
            }

            var objCodes = new List<string>();
            // One connection and one transaction cover all rows. An exception on any row leaves
            // the transaction uncommitted when it is disposed, so no row of the batch is saved.
            await using (var connection = await DataProvider.GetOpenConnectionAsync(args, cancellationToken))
            await using (var transaction = await connection.BeginTransactionAsync(cancellationToken))
            {
                var dataAccess = DataProvider.ResolveDataAccess(args);
                foreach (DataRow row in table.Rows)
                {
                    // Codes are trimmed and upper-cased, but names are only trimmed, so names stay
                    // case-sensitive.
                    var objCode = Value(row, "obj_code")?.Trim().ToUpperInvariant();
                    var name = Value(row, "name")?.Trim();
                    if (string.IsNullOrEmpty(objCode) || string.IsNullOrEmpty(name))
                    {
                        throw new SoftException("Не указан объект или имя фильтра.");
                    }

                    var link = Value(row, "link");
                    var values = new object[] { objCode, name, Value(row, "filters"), Value(row, "filter_union"), Value(row, "filter_any") };
                    string sql;
                    // Only a link that parses as a positive integer updates an existing filter; an
                    // empty, non-numeric, zero or negative link inserts. For example, "15" updates
                    // filter 15 of the session user, while "abc" inserts a new filter.
                    if (int.TryParse(link, out var filterLink) && filterLink > 0)
                    {
                        values = values.Append(filterLink).ToArray();
                        sql = "UPDATE dbo.list_filter SET obj_code = $1, name = $2, filters = $3, filter_union = $4, filter_any = $5, modified = now() " +
                              "WHERE link = $6 AND uid = dbo.user_id(session_user::text)";
                    }
                    else
                    {
                        // The DELETE in the CTE removes the user's filter with the same code and
                        // name, so saving under an existing name replaces that filter. The INSERT
                        // adds a row only when dbo.user_id finds the session user, so an unknown
                        // user leaves zero affected rows.
                        sql = "WITH removed AS (DELETE FROM dbo.list_filter WHERE obj_code = $1 AND name = $2 AND uid = dbo.user_id(session_user::text)) " +
                              "INSERT INTO dbo.list_filter (obj_code, uid, name, filters, filter_union, filter_any) " +
                              "SELECT $1, u, $2, $3, $4, $5 FROM dbo.user_id(session_user::text) AS u WHERE u IS NOT NULL";
                    }

                    await using (var command = dataAccess.CreateCommand(connection, transaction, CommandType.Text, sql, values))
                    {
                        // Zero affected rows means the link does not exist for this user, or, for
                        // an insert, that no user was found. filterLink stays 0 when parsing
                        // fails, and that selects the message.
                        if (await command.ExecuteNonQueryAsync(cancellationToken) == 0)
                        {
                            throw new SoftException(filterLink > 0 ? $"Фильтр {filterLink} не найден." : "Пользователь базы данных не найден.");
                        }
                    }

                    // Distinct codes, in the order first seen, feed the refresh query.
                    if (!objCodes.Contains(objCode))
                    {
                        objCodes.Add(objCode);
                    }
                }

                await transaction.CommitAsync(cancellationToken);
            }

            // The refresh runs after the commit with a null name, so it returns all of the user's
            // filters for each saved object.
            return new RelationalOutcome(await DataProvider.GetDataSetAsync(Query(args, objCodes.ToArray(), null), CommandType.Text, SelectFilters, cancellationToken));
        }

        /// <summary>
        /// Удаляет фильтр: аргументы [ссылка фильтра, id пользователя].
        /// </summary>
        /// <returns>Неудача с сообщением, если фильтра этого пользователя нет.</returns>
        public virtual async Task<SaveResult> ClearFilterAsync(CommandArguments args, CancellationToken cancellationToken = default)
        {
            var arguments = args.Arguments ?? Array.Empty<object>();
            // Missing arguments default to 0, and a non-numeric argument throws from
            // Convert.ToInt32.
            var filterLink = arguments.Length > 0 ? Convert.ToInt32(arguments[0]) : 0;
            var uid = arguments.Length > 1 ? Convert.ToInt32(arguments[1]) : 0;
            var deleted = await DataProvider.ExecuteNonQueryAsync(Query(args, filterLink, uid), CommandType.Text,
                "DELETE FROM dbo.list_filter WHERE link = $1 AND uid = $2", cancellationToken);
            // When no row is deleted, the result carries the not-found message; when any row is
            // deleted, a plain result is returned.
            return deleted == 0 ? new SaveResult(true, $"Фильтр {filterLink} не найден.") : new SaveResult(false);
        }

        private static string Value(DataRow row, string column)
        {
            // A missing column and a DBNull cell both read as null; any other value goes through
            // Convert.ToString.
            return row.Table.Columns.Contains(column) && row[column] != DBNull.Value ? Convert.ToString(row[column]) : null;
        }
    }
}
