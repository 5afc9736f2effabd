/*
 * Runs per-client SQL tracing for web users. It builds a trace model for a data source and keeps
 * it, with its identifier, in the process-wide SingletonSqlTrace store under a trace id of
 * "gid:clientId", or the client id alone. It also pushes finished queries to clients over SignalR.
 * Init or InitCacheTrace prepare a model, Start turns tracing on and hooks FlushData to the
 * sniffer event, Reconfigure toggles result and hidden-query capture, and Stop or Clean end the
 * trace, with Clean also dropping the entry. After each change the model's sniff mode is copied
 * into the user session, and Save writes a posted trace to a downloadable file.
 */
using Allabex.Core.Configuration;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.DomainModels.Abstract;
using Allabex.Core.DomainModels.SQLAdmin;
using Allabex.Core.Web;
using Allabex.Meta.DomainModels.API;
using Allabex.Meta.DomainObjects;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Allabex.Core.Data.SqlTrace;
using web_core.Models;
using Allabex.Core.Collections;
using System.IO;
using Allabex.Meta.DomainModels.Data;

namespace web_core.Controllers
{
	public class SQLTraceController : BaseController<SQLTraceController>
	{
		public SQLTraceController(ILogger<SQLTraceController> logger, IUserSessionStorage userSessionStorage)
			: base(logger, userSessionStorage)
		{
		}

		/// <summary>
		/// Fills the identifier's connection fields from the data source before resolving, so the
		/// model is resolved by source type, database, server and user as well as the client app id
		/// the caller set.
		/// </summary>
		SqlTraceModel GetModel(DataSource dataSource, SqlTraceIdentifier identifier)
		{
			identifier.DataSourceType = dataSource.Connection.DataSourceType;
			identifier.DatabaseName = dataSource.Connection.DataBase;
			identifier.ServerName = dataSource.Connection.Server;
			identifier.UserName = dataSource.Connection.UserName;
			return SimpleModelProvider.ResolveModel<SqlTraceModel>(dataSource, identifier);
		}

		public object InitCacheTrace(string gid)
		{
			var settings = SqlCacheManager.GetConnectionSettings();
			settings.ClientAppId = UserSession.ClientAppId;
			// The name "DataCache" is what SetSniffFlag checks to route the sniff mode into
			// UserSession.DataCacheSniffMode instead of the connection settings.
			var dataSource = new DataSource(settings) { Name = "DataCache" };            
			return Init(gid, dataSource);
		}

		public object Init(string gid)
		{
			return Init(gid, UserSession.DataSource);
		}


		/// <summary>
		/// Replaces any stored model and identifier for this trace id with fresh ones and returns
		/// the sniff mode the sniffer reports for the identifier; tracing itself is not started
		/// here.
		/// </summary>
		private object Init(string gid, DataSource dataSource)
		{
			var id = BuildTraceId(gid);
			var identifier = new SqlTraceIdentifier
			{
				ClientAppId = UserSession.ClientAppId,
				IsRemote = true
			};
			var model = GetModel(dataSource, identifier);
			SingletonSqlTrace.Source.SetModel(id, model);
			SingletonSqlTrace.Source.SetIdentifier(id, identifier);

			return QueryResultSniffer.GetSniffMode(identifier);
		}

		/// <summary>
		/// Reuses the model and identifier stored by Init when both exist; a passed identifier
		/// overrides the stored one, and a missing model is resolved on userdb, which defaults to
		/// the session data source. The result is true wrapped in u.
		/// </summary>
		public object Start(string gid, SqlTraceIdentifier identifier = null, DataSource userdb = null)
		{
			if (userdb == null)
				userdb = UserSession.DataSource;
			var id = BuildTraceId(gid);
			var model = SingletonSqlTrace.Source.GetModel(id);
			if (identifier == null)
				identifier = SingletonSqlTrace.Source.GetIdentifier(id);
			var newModel = identifier == null || model == null;
			// A new identifier is made only when none was passed and none was stored under this
			// id.
			if (newModel && identifier == null)
				identifier = new SqlTraceIdentifier()
				{
					ClientAppId = UserSession.ClientAppId,
					IsRemote = true
				};
			SingletonSqlTrace.Source.SetIdentifier(id, identifier);
			if (model == null)
				model = GetModel(userdb, identifier);
			model.StartTrace();
			// The check keeps FlushData from being added again, so each sniffed query triggers a
			// single broadcast pass over all traces rather than one per Start call.
			if (!QueryResultSniffer.isExistEventsQuerySniffed())
			{
				QueryResultSniffer.QuerySniffed += FlushData;
			}
			SingletonSqlTrace.Source.SetModel(id, model);
			SetSniffFlag(model);
			return new u<bool>(true);
		}

		/// <summary>
		/// Runs on every QuerySniffed event for every stored trace, not just this controller's.
		/// GetData pulls completed queries and empty results are skipped. The last part of the key
		/// is the SignalR connection id: key "g1:abc" sends to connection "abc" with "g1" as model
		/// key, while key "abc" sends with an empty model key.
		/// </summary>
		void FlushData(object sender, EventArgs args)
		{			
			foreach (var key in SingletonSqlTrace.Source.Clients)
			{
				// A trace id is "gid:clientId", or only the client id when gid is empty (BuildTraceId).
				var parts = key.Split(':');
				string modelKey = parts.Length > 1 ? parts[0] : string.Empty;
				var model = SingletonSqlTrace.Source.GetModel(key);
				var dataDto = GetData(model);
				if (dataDto == null || dataDto.Count == 0)
				{
					continue;
				}
				string connectionId = parts[parts.Length - 1];
				var clientProxy = SignalRHub.GetClientProxy(connectionId);
				if (clientProxy == null)
				{
					// The trace of a client that is gone is dropped by its own id: this controller's
					// client id may be another client's.
					model.StopTrace();
					SingletonSqlTrace.Source.DeleteModelFromStorage(key);
				}
				else clientProxy.SendAsync("SQLTrace", CollectionUtils.Copy(dataDto), modelKey);
			}
		}

		public object Stop(string gid)
		{
			StopModel(gid);
			return new u<bool>(true);
		}

		/// <summary>
		/// Returns the trace id it stopped, or null when no model is stored; Clean passes that on
		/// to DeleteModelFromStorage, which ignores null. An empty gid yields ClientId, the same id
		/// BuildTraceId gives.
		/// </summary>
		private string StopModel(string gid)
		{
			string id = string.IsNullOrEmpty(gid) ? ClientId : BuildTraceId(gid);
			var model = SingletonSqlTrace.Source.GetModel(id);
			if (model == null) return null;
			model.StopTrace();
			SetSniffFlag(model);
			return id;
		}

        /// <summary>
        /// Copies the model's sniff mode into the session, into DataCacheSniffMode for the
        /// "DataCache" source and otherwise into the session data source's connection settings,
        /// then blocks on SetLastCheckLicense with the current time.
        /// </summary>
        private void SetSniffFlag(SqlTraceModel model)
        {
            if ("DataCache".Equals(model.DataSource.Name))
            {
                UserSession.DataCacheSniffMode = model.SniffMode;              
				UserSession.SetLastCheckLicense(DateTime.Now).Wait();
            }
            else
            {
                ConnectionSettings setting = UserSession.DataSource.Connection;
                setting.SniffMode = model.SniffMode;               
				UserSession.SetLastCheckLicense(DateTime.Now).Wait();
            }
        }

		public object Clean(string gid)
		{
			var key = StopModel(gid);
			SingletonSqlTrace.Source.DeleteModelFromStorage(key);
			// The sniffer event is cleared only when no trace remains in the whole process, since
			// FlushData serves all of them.
			if (SingletonSqlTrace.Source.Count == 0)
			{
				QueryResultSniffer.ClearQuerySniffed();
			}
			return new u<bool>(true);
		}

		/// <summary>
		/// Resets QueryResults to an empty dictionary before UpdateTrace, so only results gathered
		/// by that update are returned. Entries whose EndUtcTime is still at year 1, as a default
		/// DateTime is, are left out; the rest become DTOs keyed by query number, with QueryText as
		/// a summary of the command text.
		/// </summary>
		Dictionary<int, SniffedQueryResultDto> GetData(SqlTraceModel model)
		{
			model.QueryResults = new ConcurrentDictionary<int, SniffedQueryResult>();
			model.UpdateTrace();
			var dict = new Dictionary<int, SniffedQueryResultDto>();
			foreach (var (number, result) in model.QueryResults)
			{
				if (result.EndUtcTime.Year == 1)
				{
					continue;
				}
				var dto = new SniffedQueryResultDto
				{
					QueryNumber = result.QueryNumber,
					AppName = result.AppName,
					CommandText = result.CommandText,
					ErrorMessage = result.ErrorMessage,
					InfoMessages = result.InfoMessages,
					ParameterValues = (Dictionary<string, object>)result.ParameterValues,
					ReturnedDataSet = result.ReturnedDataSet,
					ServerName = result.ServerName,
					BeginUtcTime = result.BeginUtcTime,
					EndUtcTime = result.EndUtcTime,
					CallingMethodName = result.CallingMethodName,
					DataBaseName = result.DataBaseName,
					QueryText = Utilities.GetQuerySummary(result.CommandText),
					UserName = result.UserName,
					DataSourceType = result.DataSourceType
				};

				dict.Add(number, dto);
			}
			return dict;
		}

		/// <summary>
		/// Calls ChangeResultsMode or ChangeHiddenMode only for flags that were given and differ
		/// from the current sniff mode; a null flag leaves that setting as it is. The model is then
		/// stored again and the session updated.
		/// </summary>
		public object Reconfigure(string gid, bool? withResults, bool? showHidden)
		{
			var id = BuildTraceId(gid);
			var model = SingletonSqlTrace.Source.GetModel(id);
			if (withResults.HasValue && withResults.Value != model.SniffMode.WithResults)
			{
				model.ChangeResultsMode(withResults.Value);
			}
			if (showHidden.HasValue && showHidden.Value != model.SniffMode.ShowHidden)
			{
				model.ChangeHiddenMode(showHidden.Value);
			}
			var identifier = SingletonSqlTrace.Source.GetIdentifier(id);
			SingletonSqlTrace.Source.SetModel(id, model);
			SetSniffFlag(model);
			return QueryResultSniffer.GetSniffMode(identifier);
		}

		/// <summary>
		/// Deserializes the posted JSON into the model's QueryResults and writes it under a new
		/// GUID name in the unloads folder, as a .trace file or, with xml, the result numbered 0 as
		/// XML. A failure inside the try returns status 410 carrying the exception.
		/// </summary>
		[HttpPost]
		public ActionResult Save(string gid, string traceJson, bool xml = false)
		{
			var id = BuildTraceId(gid);
			var model = SingletonSqlTrace.Source.GetModel(id);
			var queryResults = JsonConvert.DeserializeObject<ConcurrentDictionary<int, SniffedQueryResult>>(traceJson);
			try
			{
				string tmp = Path.Combine(PathProvider.CommonPhysicalUnloads(UserSession, Logger), Guid.NewGuid() + (xml ? ".xml" : ".trace"));
				model.QueryResults = queryResults;
				if (!xml)
					model.SaveTraceToFile(tmp);
				else
					model.SaveResultToXml(tmp, queryResults[0]);
				string contentType = MimeTypes.GetMimeType2(xml ? "xml" : "trace");
				return new FileActionResult(tmp, Path.GetFileName(tmp), contentType, Logger);
			}
			catch (Exception e)
			{
				return StatusCode(410, e);
			}
		}

		/// <summary>
		/// For example gid "main" and ClientId "c1" give "main:c1", while a null or empty gid gives
		/// "c1".
		/// </summary>
		private string BuildTraceId(string gid)
		{
			return string.IsNullOrEmpty(gid) ? ClientId : gid + ":" + ClientId;
		}
	}
}
