/*
 * Exposes file-based SQL trace operations to system administrators. Each request builds a call
 * argument object from the session data source, client id and key, then delegates to
 * SqlTraceFileAdapter. Start passes the whole outcome, Stop its trace id and file, and Delete its
 * file. SaveFile has the adapter pack a file to a new GUID .zip path and returns the Base64
 * payload from its message as a download.
 */
using Allabex.Core.DomainObjects;
using Allabex.Meta.DomainModels.Data;
using Allabex.Meta.DomainModels.Web;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Allabex.Core;
using System;
using System.IO;
using Allabex.Core.Data;
using Allabex.Core.DomainObjects.Adapters;
using Allabex.Core.DomainObjects.OutcomeIdentifiers;
using web_core.Models;

namespace web_core.Controllers
{
	public class SqlTraceFileController : BaseController<SqlTraceFileController, SqlTraceFileAdapter>
	{
		private readonly ISessionStorage m_sessionStorage;
		public SqlTraceFileController(SqlTraceFileAdapter outcomeAdapter, ILogger<BaseController<SqlTraceFileController, SqlTraceFileAdapter>> logger, ISessionStorage sessionStorage, IUserSessionStorage userSessionStorage) : base(outcomeAdapter, logger, userSessionStorage)
		{
			m_sessionStorage = sessionStorage;
		}

		public object LoadOutcome(string key)
		{
			UserSession.CheckIsSysAdmin();

			var ca = Utils.DataCa(UserSession.DataSource, ClientId, key, m_sessionStorage);
			return OutcomeAdapter.LoadOutcome(ca);
		}

		public object Start(string key, SqlTraceFileOutcome outcome)
		{
			UserSession.CheckIsSysAdmin();

			var ca = Utils.DataCa(UserSession.DataSource, ClientId, key, m_sessionStorage);
			ca.Arguments = new object[] { outcome };
			return OutcomeAdapter.Start(ca);
		}

		/// <summary>
		/// With a null outcome nothing is called; either way an empty QueryResult is returned and
		/// the adapter's own result is not passed on. Delete does the same.
		/// </summary>
		public object Stop(string key, SqlTraceFileOutcome outcome)
		{
			UserSession.CheckIsSysAdmin();

			var qr = new QueryResult();
			if (outcome != null)
			{
				var ca = Utils.DataCa(UserSession.DataSource, ClientId, key, m_sessionStorage);
				ca.Arguments = new object[] { outcome.TraceId, outcome.TracingFile };
				OutcomeAdapter.Stop(ca);
			}
			return qr;
		}

		public object Delete(string key, SqlTraceFileOutcome outcome)
		{
			UserSession.CheckIsSysAdmin();

			var ca = Utils.DataCa(UserSession.DataSource, ClientId, key, m_sessionStorage);
			if (outcome != null)
			{
				ca.Arguments = new object[] { outcome.TracingFile };
				OutcomeAdapter.Delete(ca);
			}
			return new QueryResult();
		}

		/// <summary>
		/// Returns null instead of calling CheckIsSysAdmin when no file is named or the user is not
		/// a system administrator. The adapter's Message is decoded from Base64 into the bytes sent
		/// under the generated file name.
		/// </summary>
		public FileResult SaveFile(string key, string file)
		{
			if (string.IsNullOrEmpty(file) || !UserSession.IsSysAdmin)
			{
				return null;
			}
			var extension = "zip";
			var fileName = $"{Guid.NewGuid()}.{extension}";
			string tmp = Path.Combine(PathProvider.CommonPhysicalUnloads(UserSession, Logger), fileName);
			var ca = Utils.DataCa(UserSession.DataSource, ClientId, key, m_sessionStorage);
			ca.Arguments = new object[] { file, tmp };
			var qr = OutcomeAdapter.Save(ca);
			return File(Convert.FromBase64String(qr.Message), "application/octet-stream", fileName);
		}
	} 
}
