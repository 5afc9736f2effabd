/*
 * Offers a dictionary-list Init whose parameters come in a different order from the overload it
 * calls. It takes checkedOnClient before the optional report user, init parameters, filters,
 * filter union, sort and client list id. It then forwards all of them, reordered, to an Init
 * overload with a longer argument list.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Meta.DomainObjects;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;
using Allabex.Meta.Service.ListCache.Models;
using Allabex.Meta.DomainObjects.Report;
using Allabex.Meta.DomainObjects.Adapters;
using Allabex.SafeListFilter.Conditions;
using web_core.Models;
using System;
using Allabex.Meta.DomainObjects.Enums;
using Newtonsoft.Json;
using Allabex.Core.Utils;
using Allabex.Core.Collections;
using Allabex.SafeListFilter;
using CacheManager.Core;

namespace web_core.Controllers.Lists
{
	public class BPMSDictController : ListDictController
	{
		/// <summary>
		/// The DictionaryAdapter goes to the base as the list adapter, together with the list
		/// cache, session storages and schema adapter.
		/// </summary>
		public BPMSDictController(ILogger<BPMSDictController> logger, IUserSessionStorage userSessionStorage, ListCacheModel listCacheModel, ISessionStorage sessionStorage, DocumentListSchemaAdapter documentListSchemaAdapter, DictionaryAdapter adapter)
		: base(listCacheModel, sessionStorage, userSessionStorage, logger, documentListSchemaAdapter, adapter) { }

		public async Task<ListResult> Init(CancellationToken token, DictionaryIdentifier identifier, Dictionary<string, object> AddModes, string checkedOnClient,
				ReportObjectUser rou = null,
				Dictionary<string, object> addInitParams = null,
					Dictionary<string, ExtColumnFilter> filters = null,
					string filtersUnion = null,
					Sorter[] sort = null,
					string clientListId = null)
		{
			// This resolves to the other overload, not back to this one, because the fourth
			// argument is a dictionary here. Null fills the fifth slot, between addInitParams and
			// rou, and checkedOnClient moves after rou to fit that overload's order.
			return await Init(token, identifier, AddModes, addInitParams, null, rou, checkedOnClient, filters, filtersUnion, sort, clientListId);
		}                                  
	}
}
