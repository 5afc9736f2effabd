/*
 * Builds a per-object summary of one business-process route from a single text query over
 * dbo.bpms_object. Correlated subqueries count each object's incoming links, outgoing links and
 * executers, and the day, hour and minute norms are added to each row. The result is returned as a
 * RelationalOutcome whose only table is named "report".
 */
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.DomainObjects.Abstract.Adapters;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;

namespace Allabex.Meta.DomainObjects.Adapters
{
    /// <summary>
    /// Отчёт по маршруту бизнес-процесса.
    /// </summary>
    public class BPMNReportAdapter : IAdapter
    {
        /// <summary>
        /// Объекты маршрута (или один объект) с числом входящих и исходящих связей, исполнителей и
        /// нормативным сроком (дни, часы, минуты); таблица "report".
        /// </summary>
        public async Task<RelationalOutcome> GetDataAsync(CommandArguments args, BPMNReport report, CancellationToken cancellationToken = default)
        {
            if (report == null)
            {
                throw new ArgumentNullException(nameof(report));
            }

            // The new argument set keeps only the caller's connection settings and licensing mode.
            // The route link goes in $1 and the object code in $2. A null ObjCode becomes an empty
            // string, which the WHERE clause ($2 = '') reads as "every object of the route".
            var queryArgs = new CommandArguments(args.ConnectionSettings, args.LicensingMode)
            {
                Arguments = new object[] { report.Link, report.ObjCode ?? string.Empty }
            };
            // The counts are cast to integer because PostgreSQL count(*) yields bigint. Missing
            // norms come back as 0 through coalesce. Rows follow o.orders, with obj_code breaking
            // ties.
            var data = await DataProvider.GetDataSetAsync(queryArgs, CommandType.Text,
                @"SELECT o.obj_code, o.obj_name, o.obj_type_code,
                         (SELECT count(*) FROM dbo.bpms_object_link l WHERE l.router = o.router AND l.objcode_to = o.obj_code)::integer AS links_in,
                         (SELECT count(*) FROM dbo.bpms_object_link l WHERE l.router = o.router AND l.objcode_from = o.obj_code)::integer AS links_out,
                         (SELECT count(*) FROM dbo.bpms_t_object_executer e WHERE e.router = o.router AND e.obj_code = o.obj_code)::integer AS executers,
                         coalesce(o.obj_day, 0) AS obj_day, coalesce(o.obj_hour, 0) AS obj_hour, coalesce(o.obj_minute, 0) AS obj_minute
                    FROM dbo.bpms_object o
                   WHERE o.router = $1 AND ($2 = '' OR o.obj_code = $2)
                   ORDER BY o.orders, o.obj_code",
                cancellationToken);
            // Callers look the table up by this name; the single SELECT yields one table, so index
            // 0 is that table.
            data.Tables[0].TableName = "report";
            return new RelationalOutcome(data);
        }
    }
}
