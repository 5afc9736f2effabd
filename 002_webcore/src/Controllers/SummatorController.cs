/*
 * Builds a grouped summary over a cached SQL result for the current user. It opens a connection
 * from the cache's command arguments, reads the cache's database file name and table, and loads
 * the table schema into a DocumentListOutcome. These go with the grouping columns, sum fields,
 * checked links and clCode to SummaryBuilder.BuildSummary.
 */
using Allabex.Core.Collections;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.DomainObjects.Adapters;
using Allabex.Meta.DomainModels.Data;
using Allabex.Meta.DomainObjects;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace web_core.Controllers
{
	public class SummatorController : BaseController<SummatorController>
	{
		public SummatorController(ILogger<SummatorController> logger, IUserSessionStorage userSessionStorage)
			: base(logger, userSessionStorage)
		{
		}

		public async Task<object> Build(SqlCache cache, string[] groupFields, string[] subTotalFields, string[] sumFields, string clCode)
		{
			// A null cache is rejected before any connection is opened.
			if (cache == null)
			{
				throw new ArgumentNullException("cache");
			}

			UserSession user = UserSession;
			var arguments = SqlCacheManager.GetCommandArguments(user, cache);
			await using var connection = await DataProvider.GetOpenConnectionAsync(arguments);
			var cacheProp = await cache.GetPropertiesAsync(arguments, connection, user, ClientId, Logger);
			var dbName = cacheProp["filenamedb"];
			var cacheTable = cacheProp["cachetable"];
			var outcome = new DocumentListOutcome();
			await cache.GetSchemaTableFromDBAsync(outcome, arguments, connection, cache, UserSession, ClientId);
			// Subtotal fields map to true and plain group fields to false: subTotalFields ["A"]
			// with groupFields ["B"] give {A: true, B: false}. ToDictionary throws if one array
			// repeats a field.
			Dictionary<string, bool> groupingColumns = subTotalFields.ToDictionary(groupField => groupField, groupField => true);
			groupingColumns = CollectionUtils.AddRange(groupingColumns, groupFields.ToDictionary(groupField => groupField, groupField => false));
			// PREFIX_COL_SUM is static, so clearing it here affects every later BuildSummary call
			// in the process.
			SummaryBuilder.PREFIX_COL_SUM = "";
			var checkedData = await cache.GetCheckedLinksAsync(UserSession, ClientId, true);
			return SummaryBuilder.BuildSummary(outcome, dbName, cacheTable, groupingColumns,
					sumFields, checkedData, clCode);
		}
	} 
}
