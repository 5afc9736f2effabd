/*
 * Initializes and refreshes a tree-shaped BPMS document list. When the identifier carries a config
 * id, Init first reads the object's config rows and gathers the distinct column names listed under
 * grouped_columns into identifier.GroupedColumns. It then runs the shared ListInner initialization
 * with that identifier and returns the result with the identifier attached. Refresh reads a page
 * of cached records through the same ListInner helper, typed to the BPMS tree adapter.
 */
using CacheManager.Core;
using Allabex.Core.Data;
using Allabex.Core.DomainObjects;
using Allabex.Core.Utils;
using Allabex.Meta.DomainObjects;
using Allabex.Meta.DomainObjects.Adapters;
using Allabex.Meta.DomainObjects.Adapters.BPMS;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;
using Allabex.Meta.Service.ListCache.Models;
using Allabex.SafeListFilter;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using web_core.Models;

namespace web_core.Controllers.Lists
{
  public class BPMSTreeListController : ListController
  {
    public BPMSTreeListController(ILogger<BPMSTreeListController> logger, IUserSessionStorage userSessionStorage, ListCacheModel listCacheModel, ISessionStorage sessionStorage, DocumentListSchemaAdapter documentListSchemaAdapter, BPMSTreeDocListAdapter adapter ) :
        base(listCacheModel, sessionStorage, userSessionStorage, logger, documentListSchemaAdapter, adapter)
    { }

    public async Task<ListResult> Init(CancellationToken token, BPMSDocumentListIdentifier identifier, string checkedOnClient,string clientListId = default)
    {
        try
        {
            var groupedColumns = new List<string>();
            // A config id of zero or less skips the lookup, so GroupedColumns ends up as an empty
            // array.
            if (identifier.BpmsObjectConfig > 0)
            {
                var cmdArgs = CreateCommandArguments(identifier.BpmsObject, identifier.BpmsObjectConfig);
                var outcome = await GetAdapter<BPMSTreeDocListAdapter>().GetObjectConfigAsync(cmdArgs, token);
                // Only rows whose Config_code is grouped_columns are kept. Several such rows may
                // match, and their values are merged.
                var configRows = outcome.ToDataTable().Select("Config_code='grouped_columns'");
                foreach (var row in configRows)
                {
                    // Each Config_value is split on commas without trimming, and a name already
                    // collected is skipped, even within the same row. For example, rows "a,b" and
                    // "b,c,b" give ["a","b","c"]. Rows with empty values are passed over entirely.
                    if (string.IsNullOrEmpty(row["Config_value"].ToString())) continue;
					//исключим дубликаты
					foreach (var groupedColumn in row["Config_value"].ToString().Split(',').Where(groupedColumn=> groupedColumns.IndexOf(groupedColumn) < 0))
						groupedColumns.Add(groupedColumn);

				}
            }
            // This assignment sits inside the try block. If the config lookup throws,
            // GroupedColumns keeps whatever value it had before.
            identifier.GroupedColumns = groupedColumns.ToArray();
        }
        catch (Exception ex)
        {
            // The error is logged and not rethrown, so the list initialization below still runs.
            ErrorHelper.LogError("Ошибка при загрузке конфигурации объекта", ex);
        }

        // The generic list initialization runs with the BPMS tree adapter type. Nulls fill the
        // optional ListInner arguments this list does not use.
        var result = await ListInner<BPMSTreeDocListAdapter>.Init(UserSession, ListCacheModel, SessionStorage, identifier, Logger, clientListId, null, checkedOnClient, null, null, null, null, token, null);
        result.Identifier = identifier;
        return result;

    }

    public override async Task<object> Refresh(CancellationToken cancelToken, string cache, DocumentListIdentifier identifier, long start, int limit)
    {

        // This overrides the base refresh so the page is read with the BPMS tree adapter type. The
        // cache key plus start and limit select which records come back.
        var (records, deleted, totalCount, recordsCount) = await ListInner<BPMSTreeDocListAdapter>.RefreshRecords(ListCacheModel, SessionStorage, UserSession, cache, identifier, start, limit, cancelToken, Logger);
        // The tuple is returned as an anonymous object with success set to true.
        return new { success = true, records, deleted, totalCount, recordsCount };
    }      

    }
}
