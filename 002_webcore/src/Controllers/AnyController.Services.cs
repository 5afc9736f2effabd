/*
 * An ASP.NET Core controller that exposes endpoints for service modules, app activation info,
 * version info, condition checks, analytic signs and the calendar. The service-module endpoints
 * fill a ServiceModuleIdentifier's Links, Values and DictLinks from the checked rows of list and
 * dictionary caches, but only where the caller left them empty, and then pass the identifier to
 * the outcome adapter. ServiceModuleFormDoc builds on ServiceModule and adds function lists for
 * each mode, read from user settings. The other endpoints resolve a model or adapter against the
 * current session's data source and wrap the result in an anonymous object.
 */
using CacheManager.Core;
using Allabex.Core;
using Allabex.Core.Chips.CacheManager;
using Allabex.Core.Connectors.Oracle;
using Allabex.Core.Connectors.SQLite;
using Allabex.Core.Data;
using Allabex.Core.DomainModels;
using Allabex.Core.DomainModels.Abstract;
using Allabex.Core.DomainModels.Scripting.Inner.Json;
using Allabex.Core.DomainModels.Storage;
using Allabex.Core.DomainModels.Utils;
using Allabex.Core.DomainObjects;
using Allabex.Core.DomainObjects.Adapters;
using Allabex.Core.DomainObjects.OutcomeIdentifiers;
using Allabex.Core.Multithreading;
using Allabex.Core.Storage;
using Allabex.JsonResult.Builders;
using Allabex.Meta.DomainObjects;
using Allabex.Meta.DomainObjects.Adapters;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;
using Allabex.Meta.DomainObjects.Scripting.Inner;
using Allabex.Meta.DomainModels.Documents;
using Allabex.Meta.DomainObjects.Scripting;
using Allabex.Meta.DomainModels;
using Allabex.Meta.DomainModels.Enumerators;
using Allabex.Meta.DomainModels.Help;
using Allabex.Meta.Service;
using Allabex.Meta.Service.ListCache.Models;
using Allabex.WCF.UploadService.Client.Interop;
using Allabex.WCF.UploadService.Client.Interop.DataContracts;
using Allabex.WCF.UploadService.Common.Cache;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Allabex.Meta.DomainModels.Scripting;
using Allabex.Meta.Service.ListCache.DomainModels;
using Allabex.Core.DomainModels.Oodbms.Objects;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Hosting;
using web_core.Models;
using Microsoft.AspNetCore.Http;
using System.Drawing.Imaging;
using web_core.Models.Help;

#pragma warning disable 1998

namespace web_core.Controllers
{
	public class AnyController : BaseController<AnyController, ServiceModuleAdapter>
	{
		/// <summary>
		/// Used with m_sessionStorage by the ListInner helpers to look up caches by name in
		/// ServiceModule.
		/// </summary>
		private readonly ListCacheModel m_listCacheModel;
		private readonly ISessionStorage m_sessionStorage;

		public AnyController(ListCacheModel listCacheModel, ServiceModuleAdapter outcomeAdapter,
			ILogger<BaseController<AnyController, ServiceModuleAdapter>> logger, ISessionStorage sessionStorage, IUserSessionStorage userSessionStorage) : base(outcomeAdapter, logger, userSessionStorage)
		{
			m_listCacheModel = listCacheModel;
			m_sessionStorage = sessionStorage;
		}

		/// <summary>
		/// Takes SqlCache instances directly, sets the controller's logger on each, and reads
		/// checked rows from them. ServiceModule instead resolves caches by name through ListInner.
		/// </summary>
		public async Task<Object> ServiceModuleOld(ServiceModuleIdentifier identifier, SqlCache cacheDict, SqlCache cacheList, CancellationToken cancellationToken = default)
		{
			// Without a list cache, closeCode is never looked up. It is only read inside the two
			// branches that require cacheList, so it can stay null.
			var closeCode = identifier.CloseCode;
			if (cacheList != null)
			{
				cacheList.SetLogger(Logger);
				if (closeCode == null)
				{
					var settings = await SchemaInner.GetSettingsAsync(this.UserSession, identifier.ObjectCode, cancellationToken);
					closeCode = settings.CloseCode;
				}
			}
			// Each checked list row yields the text of its closeCode column; dictionary rows are
			// read by the dictionary's own link column.
			if (cacheList != null && !Utils.IsStringEmpty(identifier.TableLinks) && (identifier.Links == null || identifier.Links.Count == 0))
			{
				var dt = await cacheList.GetCheckedLinksAsync(this.UserSession, this.ClientId, false, cancellationToken);
				var rows = dt.Rows;
				identifier.Links = rows.Cast<DataRow>().Select(row => row[closeCode].ToString()).ToList();
			}
			// Values are filled only when no table links exist and Links is still null. If the
			// branch above ran, Links is no longer null, so this branch is skipped and at most one
			// of Links and Values comes from the cache.
			if (cacheList != null && Utils.IsStringEmpty(identifier.TableLinks) && identifier.Links == null && (identifier.Values == null || identifier.Values.Count == 0))
			{
				identifier.Values = await cacheList.GetCheckedValuesAsync(this.UserSession, this.ClientId, identifier.ObjectCode, closeCode, cancellationToken);
			}
			// Dictionary links are filled separately from the list branches. A caller-supplied
			// non-empty DictLinks is kept as it is.
			if (cacheDict != null && (identifier.DictLinks == null || identifier.DictLinks.Count == 0))
			{
				cacheDict.SetLogger(Logger);
				var dt = await cacheDict.GetCheckedLinksAsync(this.UserSession, this.ClientId, false, cancellationToken);
				var rows = dt.Rows;
				identifier.DictLinks = rows.Cast<DataRow>().Select(row => row[cacheDict.LinkColumn].ToString()).ToList();
			}
			var commandArguments = new CommandArguments(this.DataSource);
			return await this.OutcomeAdapter.ServiceModuleAsync(commandArguments, identifier, cancellationToken);
		}

		/// <summary>
		/// Uses the same fill rules as ServiceModuleOld, with caches named by string. For example,
		/// when cacheList is given, TableLinks is empty, Links is null and Values is empty, Values
		/// comes from GetCheckedValues with useDocObject passed through.
		/// </summary>
		public async Task<HtmlResult> ServiceModule(ServiceModuleIdentifier identifier, string cacheDict, string cacheList, bool useDocObject = false, string clCode = null, CancellationToken cancellationToken = default)
		{
			if (cacheList != null && !Utils.IsStringEmpty(identifier.TableLinks) && (identifier.Links == null || identifier.Links.Count == 0))
			{
				identifier.Links = await ListInner<DocumentListAdapter>.GetCheckedLinks(m_listCacheModel, m_sessionStorage, UserSession, cacheList, cancellationToken);
			}
			if (cacheList != null && Utils.IsStringEmpty(identifier.TableLinks) && identifier.Links == null && (identifier.Values == null || identifier.Values.Count == 0))
			{
				identifier.Values = await ListInner<DocumentListAdapter>.GetCheckedValues(m_listCacheModel, m_sessionStorage, ClientId, cacheList, UserSession, identifier, useDocObject);
			}
			if (cacheDict != null && (identifier.DictLinks == null || identifier.DictLinks.Count == 0))
			{
				identifier.DictLinks = await ListInner<DictionaryAdapter>.GetCheckedLinks(m_listCacheModel, m_sessionStorage, UserSession, cacheDict, cancellationToken);
			}
			var commandArguments = CreateCommandArguments();
			return await this.OutcomeAdapter.ServiceModuleAsync(commandArguments, identifier, cancellationToken);
		}

		/// <summary>
		/// Passes null for cacheDict, so DictLinks is never filled from a cache here. This call
		/// takes no cancellation token.
		/// </summary>
		public async Task<Object> ServiceModuleFormDoc(ServiceModuleIdentifier identifier, string cacheList)
		{
			var macroList = new Dictionary<string, List<FunctionsFunction>>();
			var resData = await ServiceModule(identifier, null, cacheList);
			// A result with no data or no tables gives null rather than an empty ListData.
			if (resData.Data == null || resData.Data.Tables.Count <= 0)
			{
				return null;
			}

			var dtRows = resData.Data.Tables[0].Rows;
			// The query is lazy, so the ContainsKey filter runs as each row is pulled during the
			// foreach below. A mode code that repeats across rows is looked up only once, because
			// macroList already holds it by the time the repeat is reached.
			var modeCodes = dtRows.Cast<DataRow>().Select(dataRow => dataRow?["modecode"]?.ToString()).Where(modeCode => modeCode != null).Where(modeCode => !macroList.ContainsKey(modeCode));

			foreach (var modeCode in modeCodes)
			{
				// Each distinct mode's EXECUTE_METHOD setting is parsed into its function list and
				// stored under the mode code.
				var method = await UsersSettings.GetValueAsync(this.UserSession, modeCode, "EXECUTE_METHOD");
				macroList[modeCode] = GetFunctionList(method);
			}

			// Turns each row of the first table into a dictionary from column name to the cell's
			// text. The sequence stays lazy until the returned object is enumerated.
			var listData =
				resData.Data.Tables[0].AsEnumerable().Select(row =>
					resData.Data.Tables[0].Columns.Cast<DataColumn>().ToDictionary(column => column.ColumnName,
						column => row[column].ToString()));

			return new
			{
				ListData = listData,
				MacroList = macroList
			};
		}

		/// <summary>
		/// Deserializes the stored method text with Functions.Deserialize and copies its Items into
		/// a list.
		/// </summary>
		private List<FunctionsFunction> GetFunctionList(string method)
		{
			var functions = Functions.Deserialize(method);
			return functions.Items.ToList();
		}

		public async Task<Object> GetAppActivationInfo(CancellationToken cancellationToken)
		{
			var user = this.UserSession;
			// Only system administrators get activation info; any other user gets null.
			if (!user.ConnectionSettings.UserIsSysAdmin) return null;
			var model = SimpleModelProvider.ResolveModel<ActivationModel>(user.DataSource, null, new EmptyIdentifier());
			var info = await model.GetRegistrationInfoAsync(user.ProjectClass.ComplexId, cancellationToken);
			// Item2 of the registration tuple becomes cData and Item1 becomes cCountRabPlace.
			return new
			{
				cData = info.Item2,
				cCountRabPlace = info.Item1
			};
		}

		public async Task<String> LoadSumVed(String link, String objCode, String links, String modeCode)
		{
			// links is a comma-separated string, so "12,15" gives ["12", "15"] and an empty string
			// gives a single empty entry. link is passed to the module as the @nLink object
			// parameter.
			var identifier = new ServiceModuleIdentifier
			{
				ObjectCode = objCode,
				Mode = modeCode,
				Links = links.Split(',').ToList(),
				ObjectParameters = Utils.StringDictionaryBySv("@nLink", link)
			};
			var commandArguments = CreateCommandArguments();
			var report = await this.OutcomeAdapter.ServiceModuleAsync(commandArguments, identifier);
			// The report's data is returned to the client as JSON text.
			return UtilsConvert.ConvertJsonNs(report.Data);
		}

		/// <summary>
		/// Combines Startup.FileVersion with the database version, database, server and project
		/// name from the current session.
		/// </summary>
		public Object GetInfoWB ()
		{
			var user = this.UserSession;
			return new
			{
				cFileVersion = Startup.FileVersion,
				cVersion = user.DBVersion,
				cBase = user.DataBase,
				cServer = user.SqlServer,
				cPRJname = user.ProjectClass.Name
			};
		}

		public async Task<Object> CheckConditionEx([FromBody] CheckConditionParams ccObj)
		{
			// This endpoint can run before the session is set up, so the current user is loaded
			// from session storage first.
			if (!IsSessionInitiated)
			{
				UserSession = await web_core.UserSession.GetCurrentUserAsync(ClientId, UserSessionStorage, false, Logger);
			}

			// The outcome info only carries a model key for the session's data source, which the
			// condition parser uses.
			var outcomeInfo = new DocumentOutcomeInfo()
			{
				Key = ModelKey.Resolve<BaseModel>(this.UserSession.DataSource)
			};

			try
			{
				// An empty condition counts as 1. Any exception thrown while parsing is caught,
				// and the method then returns 1 as well.
				return Utils.IsStringEmpty(ccObj.Condition)
					? 1
					: LogicalAnalyzer.ParseConditionEx(ccObj.Condition, outcomeInfo, null);
			}
			catch (Exception) { }

			return 1;
		}

		public async Task<Object> GetAnalitics(AnalyticSignsIdentifier identifier, CancellationToken cancellationToken= default)
		{
			// Loads analytic signs for the identifier through the AnalyticSignsAdapter using fresh
			// command arguments.
			return (await this.GetAdapter<AnalyticSignsAdapter>()
				.LoadOutcomeAsync(CreateCommandArguments(), identifier, cancellationToken));
		}

		public Object SetAnalitic(string objCode, List<string> links, int mode, string[] signs, string note)
		{
			// Applies signs and a note to the given links of an object through the model resolved
			// for the session's data source and this.Handler.
			var model = SimpleModelProvider.ResolveModel<AnalyticSignsModel>(this.UserSession.DataSource);
			return model.SetAnalytic(this.Handler, objCode, links, mode, signs, note);
		}

		public async Task<object> GetCalendarOutcome(CancellationToken cancellationToken)
		{
			var args = CreateCommandArguments();
			var identifier = new EmptyIdentifier();
			var adapter = this.GetAdapter<CalendarAdapter>();
			var outcome = (await adapter.LoadOutcomeAsync(args, identifier, cancellationToken));
			// Only the Years collection of the calendar outcome is returned to the client.
			return outcome.Years.Years;
		}
	}
}
