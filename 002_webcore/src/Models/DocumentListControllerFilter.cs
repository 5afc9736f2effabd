/*
 * Builds and reshapes per-user working tables behind a filtered document list by sending SQL text
 * through DataProvider. It turns column filter JSON into a dictionary and sorters into ORDER BY
 * terms. It copies, drops and rebuilds tables, and copies the checked flag back from a snapshot
 * table. Each synchronous method except CreateTempTableFromUserTable blocks on its async
 * counterpart. ImportTable selects from tmpTableName, so that table must exist first.
 */
using Allabex.Core;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.DomainObjects.General;
using Allabex.Core.Serialization.Json;
using Allabex.Meta.DomainObjects.Query;
using Allabex.Meta.Service;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using web_core.Hubs;

namespace web_core.Models
{
    /// <summary>
    ///  Класс для фильтра ContructorProject
    /// </summary>
    public class DocumentListControllerFilter
    {
        /// <summary>
        /// Returns null when filters is null, empty or whitespace. Otherwise it returns the
        /// deserialized dictionary keyed by the JSON property names. The trace message is written
        /// in both cases.
        /// </summary>
        public static Dictionary<string, ExtColumnFilter> GetExtColumnFilter(string filters, ILogger logger)
        {
            Dictionary<string, ExtColumnFilter> extFilter = null;
            if(!string.IsNullOrWhiteSpace(filters))
                extFilter = JavaScriptDeserializer.DeserializeFromJson<Dictionary<string, ExtColumnFilter>>(filters);
            logger.LogTrace("DLC Filter DeserializeFromJson ok");
            return extFilter;
        }

        public static List<string> GetSortDirection(Sorter[] sorters)
        {
            List<string> orders = new List<string>();
            if (sorters != null)
            {
                // Example: property Name with direction " DESC " gives t."Name" desc. Property
                // checked with a null direction gives t1o.checked asc. Double quotes inside a
                // property are doubled, a null property becomes t."", and any direction other than
                // desc becomes asc.
                orders = sorters.Select(dr => (dr.property == "checked" ? "t1o.checked" : $"t.\"{(dr.property ?? string.Empty).Replace("\"", "\"\"")}\"") + " " +
                                              (string.Equals(dr.direction?.Trim(), "desc", StringComparison.OrdinalIgnoreCase) ? "desc" : "asc"))
                    .ToList();

            }
            // t."__id" asc is always appended last so that rows with equal sort keys keep a fixed
            // order. When sorters is null, the list holds only this term.
            orders.Add("t.\"__id\" asc");

            return orders;
        }

        public static void CreateTempTableFromUserTable(CommandArguments arguments, DbConnection connection,
           string tmpTableName, string userIdTableCurrent)
        {
            // On a Postgres cache the table is created UNLOGGED. Otherwise String.Format renders
            // the null argument as empty, giving CREATE  TABLE. Both names are placed inside
            // double quotes as given.
            DataProvider.ExecuteNonQuery(arguments, connection, CommandType.Text,
                               String.Format(@"CREATE {0} TABLE ""{1}"" AS SELECT * FROM ""{2}""", 
                               Utils.IsPostgresCache()? "UNLOGGED":null, tmpTableName, userIdTableCurrent));
        }

        public static void DropTempTableFromUserTable(CommandArguments arguments, DbConnection connection,
           string tmpTableName)
        {
            // Blocks the calling thread until the async drop completes.
            DropTempTableFromUserTableAsync(arguments, connection, tmpTableName).GetAwaiter().GetResult();
        }
        public static async Task DropTempTableFromUserTableAsync(CommandArguments arguments, DbConnection connection,
                    string tmpTableName, CancellationToken cancelToken = default(CancellationToken))
        {
            // if exists makes the drop a no-op when the table is absent.
            await DataProvider.ExecuteNonQueryAsync(arguments, connection, (DbTransaction) null, CommandType.Text,
                                @"drop table if exists """ + tmpTableName + @"""", cancelToken);
        }

        public static async Task CreateTempTableFromUserTableAsync(CommandArguments arguments, DbConnection connection,
                   string tmpTableName, string userIdTableCurrent, CancellationToken cancelToken = default(CancellationToken))
        {
            // Same statement as CreateTempTableFromUserTable, but it runs asynchronously and
            // honours cancelToken.
            await DataProvider.ExecuteNonQueryAsync(arguments, connection, (DbTransaction)null, CommandType.Text,
                               String.Format(@"CREATE {0} TABLE ""{1}"" AS SELECT * FROM ""{2}""", 
                               Utils.IsPostgresCache() ? "UNLOGGED" : null, tmpTableName, userIdTableCurrent), cancelToken);
        }


        public static void GetNewTableFromUserTable(CommandArguments arguments, DbConnection connection,
           SqlCache cache, string idColumn, string mainTableName, string tmpTableName, string userIdTableInstance, string userIdTableCurrent, string filter, string filterChecked, ILogger logger)
        {
            GetNewTableFromUserTableAsync(arguments, connection, cache, idColumn, mainTableName, tmpTableName, userIdTableInstance, userIdTableCurrent,
                filter, filterChecked, logger).GetAwaiter().GetResult();
        }

        public static async Task GetNewTableFromUserTableAsync(CommandArguments arguments, DbConnection connection,
         SqlCache cache, string idColumn, string mainTableName, string tmpTableName, string userIdTableInstance, string userIdTableCurrent, string filter, string filterChecked, ILogger logger,
              CancellationToken cancelToken = default(CancellationToken))
        {
            // The current table is dropped first so that the following CREATE TABLE does not fail
            // on an existing name.
            await DataProvider.ExecuteNonQueryAsync(arguments, connection, (DbTransaction)null, CommandType.Text,
                               @"drop table if exists """ + userIdTableCurrent + @""";", cancelToken);
            // Example on Postgres with id column id, main table Main, filter x>1 and filterChecked
            // checked=1: CREATE UNLOGGED TABLE "cur" AS SELECT * FROM "inst" where id in (select
            // id from "Main" t  where  x>1)  and checked=1; filterChecked applies to the outer
            // instance-table rows, not the subquery. With IsNoCacheDict the key becomes __id, and
            // off Postgres the subquery reads Table1.
            string query = String.Format(@"CREATE {0} TABLE ""{2}"" AS SELECT * FROM ""{1}"" where {3} in (select {3} from ""{4}"" t {5} {6}) {7};",
                               Utils.IsPostgresCache() ? "UNLOGGED" : null, 
                               userIdTableInstance, userIdTableCurrent, cache.IsNoCacheDict ? "__ID".ToLower() : idColumn,
                               Utils.IsPostgresCache() ? mainTableName : "Table1", 
                               string.IsNullOrWhiteSpace(filter) ? "" : " where ", string.IsNullOrWhiteSpace(filter) ? "" : filter,
                               string.IsNullOrWhiteSpace(filterChecked) ? null : $" and {filterChecked}");
            await DataProvider.ExecuteNonQueryAsync(arguments, connection, (DbTransaction)null, CommandType.Text,
                               query, cancelToken);
            logger.LogTrace("DLC Filter query {query}", query);
            // Indexes the key column of the rebuilt table, named idx_<current>_<column>. IF NOT
            // EXISTS keeps repeated calls from failing.
            await DataProvider.ExecuteNonQueryAsync(arguments, connection, (DbTransaction)null, CommandType.Text,
                               String.Format(@"CREATE INDEX IF NOT EXISTS ""idx_{1}_{0}"" ON ""{1}"" ({0}); ",
                               cache.IsNoCacheDict ? "__ID" : idColumn, userIdTableCurrent), cancelToken);
        }

        public static void ImportTable(CommandArguments arguments, DbConnection connection,
           string idColumn, string tmpTableName, string userIdTableCurrent)
        {
            ImportTableAsync(arguments, connection, idColumn, tmpTableName, userIdTableCurrent).GetAwaiter().GetResult();
        }

        public static async Task ImportTableAsync(CommandArguments arguments, DbConnection connection,
            string idColumn, string tmpTableName, string userIdTableCurrent, CancellationToken token = default(CancellationToken))
        {
            // Sets checked=1 on rows of the current table whose id is checked in tmpTableName. It
            // never clears a flag. Unlike the other statements, tmpTableName is inserted here
            // without surrounding quotes.
            await DataProvider.ExecuteNonQueryAsync(arguments, connection, (DbTransaction)null, CommandType.Text,
                               String.Format(@"update ""{0}""  set checked=1 where {1} in (select {1} from {2} where checked=1) ;", userIdTableCurrent,
                               idColumn, tmpTableName), token);
        }
    }
}
