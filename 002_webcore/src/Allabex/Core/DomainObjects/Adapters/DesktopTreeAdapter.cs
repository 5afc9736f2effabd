/*
 * Loads desktop widget data through AdapterSql with the caller's CommandArguments and positional
 * $n parameters. WiShowAsync finds one widget variant and runs each of its stored queries into one
 * DataSet. GetBPMNInfoDocAsync returns the documents of a BPMN route.
 */
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.DomainObjects.Abstract.Adapters;

namespace Allabex.Core.DomainObjects.Adapters
{
    /// <summary>
    /// Данные виджетов рабочего стола.
    /// </summary>
    public class DesktopTreeAdapter : IAdapter
    {
        /// <summary>
        /// Таблицы виджета: таблица 0 — вариант (link, code, Title), следующие — результаты запросов
        /// варианта из dbo.widget_query по порядку. Вариант ищется по коду, а без кода — по ссылке; если его
        /// нет, набор пуст.
        /// </summary>
        public async Task<SchemableRelationalOutcome> WiShowAsync(CommandArguments args, WidgetSquery widgetSquery, CancellationToken cancellationToken = default)
        {
            // The $1 null check picks the lookup in one statement: a non-empty SqueryCode matches
            // by code, and an empty or missing one matches by Link. A null widgetSquery searches
            // link 0. ORDER BY link LIMIT 1 keeps the lowest link when several rows match.
            var header = await AdapterSql.TableAsync(args,
                "SELECT link, code, name AS \"Title\" FROM dbo.object_var WHERE ($1::varchar IS NOT NULL AND code = $1) OR ($1::varchar IS NULL AND link = $2) " +
                "ORDER BY link LIMIT 1", cancellationToken, string.IsNullOrEmpty(widgetSquery?.SqueryCode) ? null : widgetSquery.SqueryCode, widgetSquery?.Link ?? 0);

            var data = new DataSet();
            // With no variant the result holds an empty DataSet rather than null.
            if (header.Rows.Count == 0)
            {
                return new SchemableRelationalOutcome { Data = data };
            }

            // The header goes in first so it is table 0, and the naming below starts at 1.
            data.Tables.Add(header);
            var queries = await AdapterSql.TableAsync(args,
                "SELECT query_text FROM dbo.widget_query WHERE var_link = $1 ORDER BY ord", cancellationToken, Convert.ToInt32(header.Rows[0]["link"]));
            foreach (DataRow query in queries.Rows)
            {
                // The stored text is run with the caller's arguments and no parameter values.
                var table = await AdapterSql.TableAsync(args, Convert.ToString(query["query_text"]), cancellationToken);
                // The name comes from the current count, so the first query becomes "Table1" and
                // the second "Table2", matching each table's index in data.Tables.
                table.TableName = "Table" + data.Tables.Count;
                data.Tables.Add(table);
            }

            return new SchemableRelationalOutcome { Data = data };
        }

        /// <summary>
        /// Документы в работе маршрута BPMN (dbo.widget_bpmn_doc).
        /// </summary>
        public Task<DataSet> GetBPMNInfoDocAsync(CommandArguments args, int routerLink, CancellationToken cancellationToken = default)
        {
            // Columns are renamed to link and name, and rows are sorted by doc_link.
            return AdapterSql.DataSetAsync(args,
                "SELECT doc_link AS link, obj_code, doc_name AS name, state FROM dbo.widget_bpmn_doc WHERE router_link = $1 ORDER BY doc_link",
                cancellationToken, routerLink);
        }
    }
}
