/*
 * Base for the metadata adapters. It reads an object's row from dbo.meta_object, its columns from
 * dbo.meta_object_column and its aliases from dbo.meta_object_alias. It also provides helpers for
 * procedure names, quoted identifiers and JSON parameters. Every query runs through Query and
 * SelectAsync with positional $n parameters on the caller's connection. ReadObjectAsync answers
 * null for a blank or unknown code, while GetObjectAsync turns both cases into a SoftException.
 * Callers then pass the stored ObjectCode into the exact-match column and alias queries.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Configuration;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.DomainObjects;
using Allabex.Core.DomainObjects.Abstract.Adapters;
using Allabex.Core.Exceptions;
using Allabex.Meta.DomainObjects.ObjectAliases;
using Newtonsoft.Json;

namespace Allabex.Meta.DomainObjects.Adapters
{
    /// <summary>
    /// Общая часть адаптеров объектов метаданных: чтение описания объекта (dbo.meta_object),
    /// проверка имён процедур и запросы с позиционными параметрами на подключении вызова.
    /// </summary>
    public abstract class MetaObjectAdapter : IAdapter
    {
        /// <summary>
        /// The pattern requires a lower-case dbo. prefix, then a letter or underscore, then only
        /// letters, digits or underscores. So "DBO.x", "dbo.a b" and quoted names are rejected.
        /// </summary>
        private static readonly Regex m_procedureName = new Regex(@"^dbo\.[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.Compiled);

        /// <summary>
        /// Аргументы запроса на подключении и с режимом лицензирования вызова.
        /// </summary>
        protected static CommandArguments Query(CommandArguments args, params object[] values)
        {
            return AdapterSql.With(args, values);
        }

        /// <summary>
        /// Первая таблица результата запроса.
        /// </summary>
        protected static Task<DataTable> SelectAsync(CommandArguments args, string sql, CancellationToken cancellationToken, params object[] values)
        {
            // The values come last as params, so callers pass the token before them.
            return DataProvider.GetDataTableAsync(Query(args, values), CommandType.Text, sql, cancellationToken);
        }

        /// <summary>
        /// Описание объекта по коду (без учёта регистра) или null, если объекта нет.
        /// </summary>
        protected static async Task<MetaObjectInfo> ReadObjectAsync(CommandArguments args, string objCode, CancellationToken cancellationToken)
        {
            // A blank code returns null without running a query.
            if (string.IsNullOrWhiteSpace(objCode))
            {
                return null;
            }

            // The code is trimmed and compared case-insensitively; if several rows match that way,
            // the first row returned is used.
            var table = await SelectAsync(args,
                "SELECT obj_code, name, list_proc, close_code, close_code_unique, init_edit_method, modified FROM dbo.meta_object WHERE upper(obj_code) = upper($1)",
                cancellationToken, objCode.Trim());
            if (table.Rows.Count == 0)
            {
                return null;
            }

            var row = table.Rows[0];
            // obj_code and modified are cast directly, so a NULL in either of them throws; the
            // other columns read as null when NULL.
            return new MetaObjectInfo
            {
                ObjectCode = (string)row["obj_code"],
                Name = row["name"] as string,
                ListProc = row["list_proc"] as string,
                CloseCode = row["close_code"] as string,
                CloseCodeUnique = row["close_code_unique"] as string,
                InitEditMethod = row["init_edit_method"] as string,
                Modified = (DateTime)row["modified"]
            };
        }

        /// <summary>
        /// Описание объекта по коду; для неизвестного кода — <see cref="SoftException"/>.
        /// </summary>
        protected static async Task<MetaObjectInfo> GetObjectAsync(CommandArguments args, string objCode, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(objCode))
            {
                throw new SoftException("Не указан код объекта.");
            }

            // The not-found message quotes the code as given, untrimmed.
            return await ReadObjectAsync(args, objCode, cancellationToken) ?? throw new SoftException($"Объект {objCode} не найден.");
        }

        /// <summary>
        /// Проверяет, что имя процедуры имеет вид dbo.имя и такая функция есть в схеме dbo.
        /// </summary>
        /// <returns>Имя функции в нижнем регистре (dbo.имя).</returns>
        protected static async Task<string> AssertProcedureAsync(CommandArguments args, string name, CancellationToken cancellationToken)
        {
            var trimmed = name?.Trim();
            if (string.IsNullOrEmpty(trimmed) || !m_procedureName.IsMatch(trimmed))
            {
                throw new SoftException($"Недопустимое имя процедуры '{name}'.");
            }

            // Substring(4) drops the "dbo." prefix, and lower-casing matches pg_proc names. For
            // example, "dbo.Get_List" is checked as get_list and returned as dbo.get_list.
            var procedure = trimmed.Substring(4).ToLowerInvariant();
            var count = await DataProvider.ExecuteScalarAsync(Query(args, procedure), CommandType.Text,
                "SELECT count(*) FROM pg_catalog.pg_proc p JOIN pg_catalog.pg_namespace n ON n.oid = p.pronamespace WHERE n.nspname = 'dbo' AND p.proname = $1",
                cancellationToken);
            // Overloads can make the count exceed 1; any non-zero count passes.
            if (Convert.ToInt64(count) == 0)
            {
                throw new SoftException($"Процедура {trimmed} не найдена.");
            }

            return "dbo." + procedure;
        }

        /// <summary>
        /// Имя столбца в кавычках для текста запроса.
        /// </summary>
        protected static string QuoteName(string name)
        {
            // Embedded quotes are doubled, so a"b becomes "a""b"; a null name throws.
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Параметры в JSON-объекте для процедур вида proc(p_params jsonb); повторяющееся имя берётся из
        /// последнего набора.
        /// </summary>
        protected static string ToJsonParameters(params IEnumerable<KeyValuePair<string, object>>[] parameterSets)
        {
            // Null sets are skipped, and later sets overwrite earlier keys, which are compared
            // case-sensitively. For example, {a:1} followed by {a:2, b:3} gives {"a":2,"b":3}.
            var result = new Dictionary<string, object>();
            foreach (var set in parameterSets.Where(set => set != null))
            {
                foreach (var pair in set)
                {
                    result[pair.Key] = pair.Value;
                }
            }

            return JsonConvert.SerializeObject(result);
        }

        /// <summary>
        /// Описание столбцов таблицы результата.
        /// </summary>
        protected static List<ColumnSchema> BuildSchema(DataTable table)
        {
            // Name, ordinal, max length and CLR type come from each DataColumn; the type name is
            // the CLR short name, such as String.
            return table.Columns.Cast<DataColumn>()
                .Select(column => new ColumnSchema(column.ColumnName, column.Ordinal, column.MaxLength, 0, 0, 0, column.DataType, column.DataType.Name))
                .ToList();
        }

        /// <summary>
        /// Псевдонимы таблиц данных объекта.
        /// </summary>
        protected static async Task<ObjectAliases.ObjectAliases> ReadAliasesAsync(CommandArguments args, string objCode, CancellationToken cancellationToken)
        {
            // Aliases come back ordered by ord, and obj_code is matched exactly.
            var table = await SelectAsync(args,
                "SELECT ord, name, key_field, parent_ord, parent_column, child_column FROM dbo.meta_object_alias WHERE obj_code = $1 ORDER BY ord",
                cancellationToken, objCode);
            var aliases = new ObjectAliases.ObjectAliases();
            foreach (DataRow row in table.Rows)
            {
                // ord and name must be non-NULL for the casts. A relation is built only when
                // parent_ord holds an integer; otherwise Relation stays null.
                aliases.Aliases.Add(new Alias
                {
                    Order = (int)row["ord"],
                    Name = (string)row["name"],
                    KeyField = row["key_field"] as string,
                    Relation = row["parent_ord"] is int parentOrder
                        ? new ObjectAliasRelation
                        {
                            ParentTableOrder = parentOrder,
                            ParentColumnName = row["parent_column"] as string,
                            ChildColumnName = row["child_column"] as string
                        }
                        : null
                });
            }

            return aliases;
        }

        /// <summary>
        /// Схемы столбцов объекта; <paramref name="tableOrder"/> null — всех таблиц.
        /// </summary>
        protected static async Task<ControlSchemasDictionary> ReadColumnsAsync(CommandArguments args, string objCode, int? tableOrder, CancellationToken cancellationToken)
        {
            // A null $2 selects the columns of every table.
            var table = await SelectAsync(args,
                "SELECT table_ord, column_name, title, data_type, asp_type, ord, visible FROM dbo.meta_object_column WHERE obj_code = $1 AND ($2::integer IS NULL OR table_ord = $2) ORDER BY table_ord, ord, column_name",
                cancellationToken, objCode, tableOrder);
            var schemas = new ControlSchemasDictionary();
            foreach (DataRow row in table.Rows)
            {
                var columnName = (string)row["column_name"];
                var tableOrd = (int)row["table_ord"];
                // Only the exact data types "date" and "timestamp" get the date-time grid control;
                // everything else, null included, becomes a text box.
                var dataType = row["data_type"] as string;
                // Keys are bare column names when one table is requested. When all tables are
                // requested, columns of table 1 keep the bare name and other tables get a prefix,
                // so column qty of table 2 becomes "2.qty". A repeated key overwrites the earlier
                // entry, and visible must be non-NULL for its cast.
                schemas[tableOrder == null && tableOrd != 1 ? tableOrd + "." + columnName : columnName] = new ControlSchema2
                {
                    ColumnName = columnName,
                    Title = row["title"] as string ?? columnName,
                    AspType = row["asp_type"] as string,
                    Type = dataType == "date" || dataType == "timestamp" ? ControlType.GridControlDateTime : ControlType.TextBox,
                    TableOrder = tableOrd,
                    Order = (int)row["ord"],
                    DataType = dataType,
                    Visible = (bool)row["visible"]
                };
            }

            return schemas;
        }

        /// <summary>
        /// Описание объекта метаданных.
        /// </summary>
        protected class MetaObjectInfo
        {
            public string ObjectCode { get; set; }

            public string Name { get; set; }

            public string ListProc { get; set; }

            public string CloseCode { get; set; }

            public string CloseCodeUnique { get; set; }

            public string InitEditMethod { get; set; }

            /// <summary>
            /// The schema and settings adapters compare this with CommandArguments.ModificationTime
            /// to produce their not-modified answers.
            /// </summary>
            public DateTime Modified { get; set; }
        }
    }
}
