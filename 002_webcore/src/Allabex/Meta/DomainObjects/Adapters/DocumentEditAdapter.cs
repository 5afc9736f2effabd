/*
 * Loads a document's rows for editing from the tables listed in the object's alias metadata,
 * building one DataSet table per alias that is loaded. Aliases are processed in ord order. The
 * first alias is queried by its key field against the requested link. Each later alias is queried
 * for rows whose child column matches any parent-column value of an alias already loaded. Aliases
 * whose parent is not loaded, or whose parent lacks the parent column, are skipped. Table and
 * column names from metadata pass through Identifier before they go into SQL text, while values
 * are sent as parameters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.DomainObjects.Abstract.Adapters;
using Allabex.Core.Exceptions;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;

namespace Allabex.Meta.DomainObjects.Adapters
{
    /// <summary>
    /// Загрузка документа для редактирования по метаданным объекта: таблицы документа — псевдонимы
    /// объекта (dbo.meta_object_alias) по порядку; первая таблица — строка с ключом
    /// <see cref="DocumentEditIdentifier.Link"/>, подчинённые — строки, связанные с родительской.
    /// Объекты со своими таблицами (маршруты бизнес-процессов и другие) загружают его в своих наследниках.
    /// </summary>
    public class DocumentEditAdapter : IAdapter
    {
        /// <summary>
        /// Only plain ASCII identifiers pass, so a metadata name can be quoted and placed directly
        /// into SQL.
        /// </summary>
        private static readonly Regex m_identifier = new Regex("^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.Compiled);

        /// <summary>
        /// The object code is matched ignoring case. Ordering by ord lets a child find its parent
        /// in tablesByOrder only when the parent's ord is lower.
        /// </summary>
        private const string AliasesSql =
            "SELECT a.ord, a.name, a.key_field, a.parent_ord, a.parent_column, a.child_column " +
            "FROM dbo.meta_object_alias a JOIN dbo.meta_object o ON o.obj_code = a.obj_code WHERE upper(o.obj_code) = upper($1) ORDER BY a.ord";

        /// <summary>
        /// Документ для редактирования. У новой записи (ключ пустой или отрицательный) таблицы пусты.
        /// </summary>
        /// <exception cref="SoftException">У объекта нет таблиц в метаданных.</exception>
        public virtual async Task<DocumentEditOutcome> LoadOutcomeAsync(CommandArguments args, DocumentEditIdentifier identifier, CancellationToken cancellationToken = default)
        {
            if (identifier == null)
            {
                throw new ArgumentNullException(nameof(identifier));
            }

            var aliases = await DataProvider.GetDataTableAsync(AdapterSql.With(args, identifier.ObjectCode?.Trim()), CommandType.Text, AliasesSql, cancellationToken);
            // The first alias must have a key_field string. No aliases, or a NULL key field, means
            // the object cannot be opened for editing.
            if (aliases.Rows.Count == 0 || !(aliases.Rows[0]["key_field"] is string keyField))
            {
                throw new SoftException($"Объект {identifier.ObjectCode} не открывается для редактирования.");
            }

            // A blank link or one starting with '-', such as "-1", counts as new. The first query
            // then gets a null parameter.
            var isNew = string.IsNullOrWhiteSpace(identifier.Link) || identifier.Link.Trim().StartsWith("-", StringComparison.Ordinal);
            var data = new DataSet();
            var tablesByOrder = new Dictionary<int, DataTable>();
            foreach (DataRow alias in aliases.Rows)
            {
                var order = (int)alias["ord"];
                var table = Identifier((string)alias["name"]);
                string sql;
                object[] parameters;
                if (tablesByOrder.Count == 0)
                {
                    // The key is compared as text, so any key type matches the string link. A null
                    // parameter matches no rows, so a new document still gets an empty table with
                    // its columns.
                    sql = $"SELECT * FROM dbo.{table} WHERE {Identifier(keyField)}::text = $1";
                    parameters = new object[] { isNew ? null : identifier.Link.Trim() };
                }
                else if (alias["parent_ord"] is int parentOrder && tablesByOrder.TryGetValue(parentOrder, out var parent)
                         && alias["parent_column"] is string parentColumn && alias["child_column"] is string childColumn
                         && parent.Columns.Contains(parentColumn))
                {
                    sql = $"SELECT * FROM dbo.{table} WHERE {Identifier(childColumn)}::text = ANY($1::text[])";
                    // Parent values are passed as a text array. A parent with no rows gives an
                    // empty array, so the child gets no rows.
                    parameters = new object[] { parent.Rows.Cast<DataRow>().Select(row => Convert.ToString(row[parentColumn])).ToArray() };
                }
                else
                {
                    continue;
                }

                var rows = await DataProvider.GetDataTableAsync(AdapterSql.With(args, parameters), CommandType.Text, sql, cancellationToken);
                // A DataTable can belong to only one DataSet, so it is detached from the
                // provider's DataSet before being added to this one.
                rows.DataSet?.Tables.Remove(rows);
                // The table keeps the alias name as written in metadata, not the quoted form.
                rows.TableName = (string)alias["name"];
                data.Tables.Add(rows);
                tablesByOrder[order] = rows;
            }

            // A new document keeps its link exactly as passed, without trimming.
            return new DocumentEditOutcome { Data = data, Link = isNew ? identifier.Link : identifier.Link.Trim() };
        }

        /// <summary>
        /// Имя таблицы или столбца из метаданных, проверенное и взятое в кавычки.
        /// </summary>
        private static string Identifier(string name)
        {
            // For example, order_items passes and becomes "order_items"; order-items, or a name
            // with a dot or schema prefix, throws.
            if (string.IsNullOrEmpty(name) || !m_identifier.IsMatch(name))
            {
                throw new SoftException($"Недопустимое имя в метаданных объекта: '{name}'.");
            }

            return "\"" + name + "\"";
        }
    }
}
