/*
 * Serves print tasks from the reports service. It lists the tasks, supplies the grid schema that
 * shows them and deletes them. LoadOutcome first reads the reports-service settings through a
 * ReportAdapter, and asks ReportsAdapter for tasks only when the print mode is not Client.
 * LoadSchema loads the base list schema and replaces its columns with a fixed set of five.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Collections;
using Allabex.Core.Data;
using Allabex.Core.DomainObjects.ReportManager.Enums;
using Allabex.Meta.DomainObjects;
using Allabex.Meta.DomainObjects.Adapters;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;
using Allabex.Reports.Client;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace web_core.Controllers.Report
{
	/// <summary>
	/// Контроллер для запросов к сервису отчетов
	/// </summary>
	public class ReportServiceController : BaseController<ReportServiceController, ReportsAdapter>
	{
		public ReportServiceController(ReportsAdapter adapter, ILogger<ReportServiceController> logger,
			IUserSessionStorage userSessionStorage) : base(adapter, logger, userSessionStorage)
		{
		}

		/// <summary>
		/// Загружает задания на печать
		/// </summary>
		public async Task<object> LoadOutcome(CancellationToken cancellationToken)
		{
			var adapter = GetAdapter<ReportAdapter>();
			var ca = CreateCommandArguments();
			var settings = await adapter.GetReportsServiceSettingsAsync(ca, cancellationToken);
			// Any mode other than PrintMode.Client counts as server-side printing.
			var useSrvReports = settings.Mode != PrintMode.Client;
			if (useSrvReports)
			{
				// The same command arguments used for the settings call are reused, with their
				// Arguments replaced by a single report-type print parameter for the user's data
				// source.
				ca.Arguments = new[] { new PrintServiceParam(PrintTypeEnum.Report, UserSession.DataSource) };
				return await OutcomeAdapter.GetTasksAsync(ca, cancellationToken);
			}
			// In client mode no tasks are requested, and the adapter's empty outcome is returned.
			return OutcomeAdapter.GetEmptyOutcome();
		}

		/// <summary>
		/// Загружает схему записи заданий на печать
		/// </summary>
		public async Task<IOutcome> LoadSchema(DocumentSchemaIdentifier identifier, DateTime? modificationTime)
		{
			// The arguments are built directly rather than through CreateCommandArguments so that
			// NeedVerification and ModificationTime can be set. A null modificationTime becomes
			// DateTime.MinValue.
			var args = new CommandArguments(UserSession.DataSource) { NeedVerification = true, ModificationTime = modificationTime ?? DateTime.MinValue };
			var baseSchema = await GetAdapter<DocumentListSchemaAdapter>().LoadOutcomeAsync(args, identifier);
			var controlSchemas = new ControlSchemasDictionary();
			// A single empty attribute dictionary instance is shared by all five column schemas.
			var emptyAttributes = new SerializableDictionary<string, string>();

			// These columns replace whatever ControlSchemas the loaded schema had: a checkbox,
			// name, state, message, and a date column typed as a grid date-time control.
			controlSchemas.AddRange(new Dictionary<string, ControlSchema2>
			{
				{"checked", new ControlSchema2 { ColumnName = "checked", Title = "M", AspType = "checkbox", Attributes = emptyAttributes }},
				{"name", new ControlSchema2 { ColumnName = "name", Title = "Наименование", Attributes = emptyAttributes }},
				{"state", new ControlSchema2 { ColumnName = "state", Title = "Статус", Attributes = emptyAttributes }},
				{"msg", new ControlSchema2 { ColumnName = "msg", Title = "Описание", Attributes = emptyAttributes }},
				{"date", new ControlSchema2 { ColumnName = "date", Title = "Дата", AspType="gc_datetime", Type = ControlType.GridControlDateTime, Attributes = emptyAttributes }}
			});

			baseSchema.ControlSchemas = controlSchemas;
			// The flag is cleared so the result is never marked unchanged, because its columns
			// were just replaced whatever the modification time was.
			baseSchema.IsNotModified = false;

			return baseSchema;
		}

		/// <summary>
		/// Удаляет задание на печать
		/// </summary>
		public async Task<DocumentDeleteResult> DeletePrintTasks(List<string> ids, CancellationToken cancellationToken)
		{
			// The user name and the task id list go into the command arguments for
			// DeletePrintTasksAsync. An empty id list is still sent.
			var args = CreateCommandArguments(UserSession.Name, ids);
			return await OutcomeAdapter.DeletePrintTasksAsync(args, cancellationToken);
		}
	}
}
