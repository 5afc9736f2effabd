/*
 * Static helpers that take the SQL server and database from a UserSession and hand them to a
 * ListCacheModel, either to read cached list objects or to reset the cache for named tables.
 */
using CacheManager.Core;
using Allabex.Meta.DomainObjects;
using Allabex.Meta.Service.ListCache.Models;
using Allabex.Meta.Service.ListCache.Primitives;
using Allabex.Webservice.Client;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using web_core.Models;

namespace web_core
{
    public static class CacheManager
    {
        /// <summary>
        /// Awaits the model's fetch, keyed by the session's server and database, and passes the
        /// token through unchanged.
        /// </summary>
        public async static Task<ListCacheObject[]> GetDbCacheAsync(UserSession user, ListCacheModel cacheModel, CancellationToken cancellationToken = default)
        {
            return await cacheModel.GetObjectsAsync(user.SqlServer, user.DataBase, cancellationToken);
        }

        public async static Task<ListResult> InitTableData(UserSession user, ILogger logger, ListCacheModel listCacheModel, ISessionStorage sessionStorage, string tableName, CancellationToken cancellationToken)
        {
            return await Task.FromResult(new ListResult());
        }

        /// <summary>
        /// The list is copied to an array before the call, so a null tableNames throws before the
        /// cache is touched.
        /// </summary>
        public static async Task<object> DropTablesByNamesAsync(UserSession user, ListCacheModel cacheModel, List<string> tableNames, CancellationToken cancellationToken = default)
        {
            return await cacheModel.ResetCacheAsync(user.SqlServer, user.DataBase, tableNames.ToArray(), cancellationToken);
        }

        public static object DropTables(UserSession user, ListCacheModel cacheModel)
        {
            return null;
        }


    }
}
