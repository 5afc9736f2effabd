/*
 * Serves the web client's business-process route actions. These cover loading a route with its
 * dataset, the process object types and dictionary, sub-process state, schedule text, cloning, the
 * reference model, reports and widget routes. Most actions first await the license check, then
 * build CommandArguments and delegate to the injected BPMNAdapter. LoadModel and LoadWidgetOutcome
 * store what they load in the _outcome field, and PrepareDocumentTable works on that same field.
 * Within LoadWidgetOutcome the outcome must therefore be loaded before the tables are prepared.
 * Results go back as anonymous objects built from the loaded data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.Data.Enums;
using Allabex.Core.DomainObjects;
using Allabex.Meta.DomainObjects;
using Allabex.Meta.DomainObjects.Adapters;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using web_core.Models;
using web_core.Models.BPMN;

namespace web_core.Controllers {
	/// <summary>
	/// Контроллер для действий с бизнес-процессами
	/// </summary>
	public class BPMNController : BaseController<BPMNController, BPMNAdapter> {
		/// <summary>
		/// Handed only to the license verifier, together with the adapter.
		/// </summary>
		private readonly ISessionStorage m_sessionStorage;
		private readonly DocumentSettingsAdapter m_documentSettingsAdapter;

		private string SessionStorageLicenseKeyFieldName => "BPMNLicenseCheckResult";

		public BPMNController(BPMNAdapter outcomeAdapter,
			DocumentSettingsAdapter documentSettingsAdapter,
			ILogger<BaseController<BPMNController, BPMNAdapter>> logger,
			ISessionStorage sessionStorage,
			IUserSessionStorage userSessionStorage) : base(outcomeAdapter, logger, userSessionStorage) {
			m_sessionStorage = sessionStorage;
			m_documentSettingsAdapter = documentSettingsAdapter;
		}

		/// <summary>
		/// A new verifier is built on every call from the session storage and adapter. Actions
		/// await it first, so the check completes before any route data is read.
		/// </summary>
		private async Task CheckLicenseKeyAsync(System.Threading.CancellationToken cancellationToken) {
			await new BPMNLicenseKeyVerifier(m_sessionStorage, OutcomeAdapter).Check(UserSession, cancellationToken);
		}

		/// <summary>
		/// Set by LoadModel and LoadWidgetOutcome and read by PrepareDocumentTable. It must hold
		/// the loaded outcome before PrepareDocumentTable is called.
		/// </summary>
		DocumentEditOutcome _outcome;
		/// <summary>
		/// Получение настроек таблиц из на основе их настроек в редакторе
		/// </summary>
		/// <param name="user">Сессия пользователя</param>
		/// <param name="objCode">Код документа</param>
		private async Task PrepareDocumentTable(UserSession user, string objCode, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken)) {
			// Passes the shared _outcome, so its dataset is prepared in place from the document
			// settings of objCode.
			await SchemaInner.PrepareOutcomeDataSetAsync(user, objCode, _outcome, m_documentSettingsAdapter, cancellationToken);
		}

		/// <summary>
		/// Возвращает набор данных для отображения маршрута бизнес-процессов
		/// </summary>
		/// <param name="objCode">Код документа</param>
		/// <param name="link">Идентификатор маршрута</param>
		/// <param name="docCode">Код документа</param>
		/// <param name="documentMode">Режим просмотра</param>
		public async Task<object> LoadOutcome(string objCode, string link = "-1", string docCode = null, string documentMode = null, bool isShow = false, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken)) {
			await CheckLicenseKeyAsync(cancellationToken);

			// With the default link "-1", the identifier is built with a negative link.
			var identifier = new BPMNIdentifier(objCode, link, docCode);
			// Only a non-empty mode overrides CMode; otherwise the identifier keeps the mode it
			// was constructed with.
			if(!string.IsNullOrEmpty(documentMode)) {
				identifier.FilterData.CMode = documentMode;
			}
			if(isShow) {
				identifier.NotUpdateAfterSaving = true;       // #10789 загрузка маршрута в открытом режиме не должна менять адрес маршрута в адресной строке
			}

			BPMNLoader loader = new BPMNLoader(OutcomeAdapter, m_documentSettingsAdapter, UserSession, identifier);
			var result = await loader.Load(cancellationToken);
			// In show mode, NoCheckAccess is set back to false after loading, so the identifier
			// sent back to the client has access checking switched on.
			if(isShow) {
				identifier.FilterData.NoCheckAccess = false;
			}
			// Combines the identifier with the loader's outcome and its system-route and read-only
			// flags into one object for the client.
			return new {
				identifier,
				Outcome = result.Outcome,
				isSystemRoute = result.IsSystemRoute,
				isReadOnly = result.IsReadOnly,
			};
		}

		/// <summary>
		/// Загружает объекты бизнес-процессов
		/// </summary>
		/// <param name="objCode">Код документа</param>
		public async Task<object> LoadBpmnObjects(System.Threading.CancellationToken cancellationToken, string objCode) {
			CommandArguments args = CreateCommandArguments(objCode, true);

			return await OutcomeAdapter.GetObjTypeAsync(args, cancellationToken);
		}

		/// <summary>
		/// Метод запрашивает таблицу справочника бис-процессов со всеми реквизитами
		/// </summary>
		/// <param name="objCode">Код документа</param>
		public async Task<object> LoadDictOutcome(string objCode, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken)) {
			await CheckLicenseKeyAsync(cancellationToken);

			// The check runs after the license check and rejects only null; an empty string still
			// reaches the adapter.
			if(objCode == null) throw new Exception("Не указан код источника");

			CommandArguments args = CreateCommandArguments(objCode, true);
			return await OutcomeAdapter.GetObjTypeAsync(args, cancellationToken);
		}

		/// <summary>
		/// Метод запрашивает состояние бис-процесса по идентификатору
		/// </summary>        
		public async Task<object> LoadSubProcessState(int link, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken)) {
			await CheckLicenseKeyAsync(cancellationToken);

			// The arguments carry only the numeric route link, and the adapter's result is
			// returned as it is.
			CommandArguments args = CreateCommandArguments(link);
			return OutcomeAdapter.GetStateSubProcess(args);
		}

		/// <summary>
		/// Возвращает набор данных с содержимым модели
		/// </summary>
		/// <param name="outcome">Модель</param>
		public async Task<object> GetScheduleText(RelationalOutcome outcome, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken)) {
			await CheckLicenseKeyAsync(cancellationToken);

			// The whole model is packed into the arguments, and the adapter builds the schedule
			// text from it.
			CommandArguments args = CreateCommandArguments(outcome);

			return await OutcomeAdapter.GetScheduleTextAsync(args, cancellationToken);
		}

		/// <summary>
		/// Метод клонирует маршрут бис-процесса
		/// </summary>
		public async Task<object> Clone(string code, int link, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken)) {
			// The debug flag from AppStatus travels with the route code and link into the clone
			// arguments.
			bool isDebug = AppStatus.IsDebug();
			CommandArguments args = CreateCommandArguments(code, link, isDebug);
			return await OutcomeAdapter.CloneAsync(args, cancellationToken);
		}

		/// <summary>
		/// Метод загружает эталонный маршрут
		/// </summary>
		public async Task<object> LoadModel(string objCode, string link, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken)) {
			await CheckLicenseKeyAsync(cancellationToken);

			// The reference model is always fetched under the fixed code "DOCUMENT_ROUTER_MODEL".
			// objCode only selects the settings whose object aliases are applied to it.
			CommandArguments args = CreateCommandArguments("DOCUMENT_ROUTER_MODEL", link);
			_outcome = await OutcomeAdapter.GetModelAsync(args, cancellationToken);
			// When the adapter returns null, settings are not loaded and the client receives
			// outcome as null.
			if(_outcome != null) {
				DocumentSettingsOutcome settings = await SchemaInner.GetSettingsAsync(
					objCode,
					m_documentSettingsAdapter,
					UserSession,
					cancellationToken);

				DocumentEditExtender.PrepareDocument(_outcome, "DOCUMENT_ROUTER_MODEL", settings.ObjectAliases);
			}

			return new { outcome = _outcome };
		}

		/// <summary>
		/// Метод получение PDF файла с маршрутом
		/// </summary>
		public async Task<object> GeneratePdfFile(Dictionary<string, object> header, string pngBase64, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken)) {
			await CheckLicenseKeyAsync(cancellationToken);

			throw new Exception("ASP.NET Core не поддерживает данный функционал");
		}

		/// <summary>
		/// Получение отчета по бис-процессу
		/// </summary>
		/// <param name="reportParams">Объект с параметрами фильтрации вывода отчета</param>
		/// <returns>Набор данных по отчету</returns>
		public async Task<object> GetReportOutcome(BPMNReport reportParams, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken)) {
			CommandArguments arguments = CreateCommandArguments(reportParams);

			// Reports come from BPMNReportAdapter obtained through GetAdapter, not from
			// OutcomeAdapter. reportParams is passed both inside the arguments and directly.
			var outcome = await GetAdapter<BPMNReportAdapter>().GetDataAsync(arguments, reportParams, cancellationToken);

			return new { outcome };
		}

		/// <summary>
		/// Действие загрузки маршрута виджета
		/// </summary>
		public async Task<object> LoadWidgetOutcome(string documentMode, string objCode = "DOCUMENTS_WIDGET_ROUTER", string link = "-1", System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken)) {
			await CheckLicenseKeyAsync(cancellationToken);

			// Widget routes use the WidgetRouter mode; objCode defaults to
			// "DOCUMENTS_WIDGET_ROUTER".
			var identifier = new BPMNIdentifier(objCode, link) {
				BPMNMode = BPMNMode.WidgetRouter
			};
			if(!string.IsNullOrEmpty(documentMode)) {
				identifier.FilterData.CMode = documentMode;
			}

			// The object types for the identifier's code are loaded here and returned alongside
			// the outcome.
			var bpmnObjects = await OutcomeAdapter.GetObjTypeAsync(CreateCommandArguments(identifier.ObjectCode, true), cancellationToken);

			// The outcome has to be stored in _outcome before PrepareDocumentTable on the next
			// step, which reads that field.
			_outcome = await OutcomeAdapter.LoadOutcomeAsync(CreateCommandArguments(), identifier, cancellationToken);

			await PrepareDocumentTable(UserSession, objCode, cancellationToken);

			// int.Parse throws for a non-numeric link; the default "-1" parses to -1.
			int routerLink = int.Parse(identifier.Link);
			// The dataset must contain a "bpms_wdt_router" table; the rows below are read from and
			// added to it.
			var routerInfoTable = _outcome.Data.Tables["bpms_wdt_router"];
			// A negative link means a new widget route, so a blank header row is added. For
			// example, link -1 gives a row with link -1, router 0, scale 100, empty code, name and
			// note, and a fresh GUID converted for the connection's data source type.
			if(routerLink < 0) {
				var row = routerInfoTable.NewRow();
				row["link"] = routerLink;
				row["guid"] = Utilities.ToUniqueIdentifier(Guid.NewGuid(), UserSession.ConnectionSettings.DataSourceType);
				row["code"] = "";
				row["name"] = "";
				row["router"] = 0;
				row["scale"] = 100;
				row["desc_note"] = "";
				routerInfoTable.Rows.Add(row);
			}

			// In copy mode the identifier takes the link of the first router row. It falls back to
			// "-1000" when the table has no rows or no "link" column.
			if(identifier.FilterData.CMode == "copy") {
				var headRow = routerInfoTable.Rows.Count > 0 && routerInfoTable.Columns.Contains("link") ? routerInfoTable.Rows[0] : null;
				identifier.FilterData.CMode = identifier.BPMNMode.ToString();
				identifier.Link = headRow != null ? headRow["link"].ToString() : "-1000";
			}

			// CMode ends as the enum name of BPMNMode, for example "WidgetRouter" for a widget
			// route.
			identifier.FilterData.CMode = identifier.BPMNMode.ToString();
			return new { outcome = _outcome, bpmnObjects, identifier };
		}

		/// <summary>
		/// Добавление маршрута в виджет
		/// </summary>
		public async Task<object> AddRouteToWidget(int widgetLink, int routeLink, int deltaY, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken)) {
			// The widget link, route link and vertical offset are passed in that order.
			CommandArguments args = CreateCommandArguments(widgetLink, routeLink, deltaY);
			return await OutcomeAdapter.AddRouteToWidgetAsync(args, cancellationToken);
		}

		/// <summary>
		/// Загрузка объектов для маршрутов виджетов
		/// </summary>
		public async Task<object> LoadWidgetObjTypes(System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken)) {
			BPMNObject outcome = await OutcomeAdapter.GetObjTypeAsync(CreateCommandArguments("DOCUMENTS_WIDGET_ROUTER", true), cancellationToken);
			// Only the first table of the object-type set is returned, or null when the adapter
			// returns null.
			return outcome?.Data.Tables[0];
		}
	}
}
