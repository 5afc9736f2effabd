/*
 * Imports and exports business-process routes in dict, router and XPDL formats, and serves export
 * files for download. Exports check the license and hand BPMNExportTaskModel an identifier with
 * the object code, links, format and single-file flag. Imports resolve the authenticated user and
 * license first, take the uploaded files from the request and pass them to BPMNImportTaskModel.
 * For router and XPDL imports, each resulting route is wrapped in an outcome under its own
 * negative link and prepared by BPMNDataPreparer. The import results are returned as
 * BPMNEximImportRouteResult items that pair an identifier with an outcome.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Allabex.Core.DomainObjects;
using Allabex.Meta.DomainObjects;
using Allabex.Meta.DomainObjects.Adapters;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using web_core.Models;
using web_core.Models.BPMN;
using web_core.Models.EOD;

namespace web_core.Controllers {
	/// <summary>
	/// Контроллер обеспечивает импорт и экспорт бис-процессов и их элементов
	/// </summary>
	public class BPMNEximController : BaseController<BPMNEximController, BPMNAdapter> {
		/// <summary>
		/// Handed only to the license verifier, together with the adapter.
		/// </summary>
		private readonly ISessionStorage m_sessionStorage;
		private readonly DocumentSettingsAdapter m_documentSettingsAdapter;

		public BPMNEximController(
			BPMNAdapter outcomeAdapter,
			DocumentSettingsAdapter documentSettingsAdapter,
			ILogger<BaseController<BPMNEximController, BPMNAdapter>> logger,
			ISessionStorage sessionStorage,
			IUserSessionStorage userSessionStorage) : base(outcomeAdapter, logger, userSessionStorage) {
			m_sessionStorage = sessionStorage;
			m_documentSettingsAdapter = documentSettingsAdapter;
		}

		/// <summary>
		/// A new verifier is built per call and awaited before any export or import work.
		/// </summary>
		private async Task CheckLicenseKey(System.Threading.CancellationToken cancellationToken) {
			await new BPMNLicenseKeyVerifier(m_sessionStorage, OutcomeAdapter).Check(UserSession, cancellationToken);
		}

		/// <summary>
		/// Метод экспортирует бис-процессы в формате dict
		/// </summary>
		/// <param name="objCode">Код документа</param>
		/// <param name="links">Список идентификаторов экспортируемых бис-процессов</param>
		public async Task<object> ExportDict(System.Threading.CancellationToken cancellationToken, string objCode, List<string[]> links) {
			await CheckLicenseKey(cancellationToken);

			BPMNExportTaskModel model = new BPMNExportTaskModel(UserSession, m_documentSettingsAdapter);
			// Dict exports are always requested as a single file, whatever the number of links.
			BPMNExportTaskModelIdentifier identifier = new BPMNExportTaskModelIdentifier {
				ObjCode = objCode,
				Links = links,
				Type = BPMNExport.Dict,
				IsSingleFileExport = true
			};
			return await model.ExportModelAsync(cancellationToken, identifier);
		}

		/// <summary>
		/// Метод экспортирует бис-процессы в формате router
		/// </summary>
		/// <param name="objCode">Код документа</param>
		/// <param name="links">Список идентификаторов экспортируемых бис-процессов</param>
		public async Task<object> ExportRouter(System.Threading.CancellationToken cancellationToken, string objCode, List<string[]> links) {
			await CheckLicenseKey(cancellationToken);

			BPMNExportTaskModel model = new BPMNExportTaskModel(UserSession, m_documentSettingsAdapter);
			// A single file is requested only for exactly one link; two or more links set the flag
			// to false. A null list throws at links.Count.
			BPMNExportTaskModelIdentifier identifier = new BPMNExportTaskModelIdentifier {
				ObjCode = objCode,
				Links = links,
				Type = BPMNExport.Router,
				IsSingleFileExport = links.Count == 1
			};
			return await model.ExportModelAsync(cancellationToken, identifier);
		}

		/// <summary>
		/// Метод экспортирует бис-процессы в формате xpdl
		/// </summary>
		/// <param name="objCode">Код документа</param>
		/// <param name="links">Список идентификаторов экспортируемых бис-процессов</param>
		public async Task<object> ExportXPDL(System.Threading.CancellationToken cancellationToken, string objCode, List<string[]> links) {
			await CheckLicenseKey(cancellationToken);

			BPMNExportTaskModel model = new BPMNExportTaskModel(UserSession, m_documentSettingsAdapter);
			// Uses the same single-file rule as the router export: the flag is true only when
			// exactly one link is given.
			BPMNExportTaskModelIdentifier identifier = new BPMNExportTaskModelIdentifier {
				ObjCode = objCode,
				Links = links,
				Type = BPMNExport.XPDL,
				IsSingleFileExport = links.Count == 1
			};
			return await model.ExportModelAsync(cancellationToken, identifier);
		}

		/// <summary>
		/// Импорт бис-процессов в формате dict
		/// </summary>
		public async Task<object> ImportDict(string objCode, System.Threading.CancellationToken cancellationToken) {
			// The session user and the license are both resolved before the request files are
			// read.
			await DoPreImportInitialization(cancellationToken);

			IFormFile[] files = GetImportFiles();

			BPMNImportTaskModel model = new BPMNImportTaskModel(UserSession);
			return await model.ImportModelAsync(BPMNExport.Import, files.ToArray(), objCode, cancellationToken);
		}

		/// <summary>
		/// Импорт route-бис-процессов
		/// </summary>
		/// <param name="objCode">Код документа</param>
		public async Task<ActionResult> ImportRouter(string objCode, System.Threading.CancellationToken cancellationToken) {
			await DoPreImportInitialization(cancellationToken);

			IFormFile[] files = GetImportFiles();

			BPMNImportTaskModel model = new BPMNImportTaskModel(UserSession);
			var importResult = await model.ImportRouterAsync(files, objCode, cancellationToken);
			// A result holding only the empty-string key counts as failure. Its value is returned
			// as the message with IsSuccess set to false.
			if(importResult.Count == 1 && importResult.ContainsKey(string.Empty)) {
				return CreateContentResult(new {
					IsSuccess = false,
					Message = importResult[string.Empty]
				});
			}

			var webResult = new List<BPMNEximImportRouteResult>();
			// Each imported file gets its own negative link in enumeration order: the first is -1,
			// the second -2, and so on.
			int link = 0;
			foreach(var (fileName, htmlResult) in importResult) {
				string routeLink = (--link).ToString();

				BPMNIdentifier identifier = new BPMNIdentifier(objCode, routeLink, null);
				// The outcome wraps the dataset that the import produced for this file.
				DocumentEditOutcome outcome = new DocumentEditOutcome {
					Link = routeLink,
					Data = htmlResult.Data
				};

				BPMNDataPreparer dataPreparer = new BPMNDataPreparer(identifier, outcome, UserSession, m_documentSettingsAdapter);
				// The dataset is prepared from the document settings first; the link is then set,
				// and the data prepared after that.
				await dataPreparer.PrepareOutcomeDataSet(cancellationToken);
				dataPreparer.SetOutcomeLink(routeLink);
				dataPreparer.PrepareData();

				webResult.Add(new BPMNEximImportRouteResult {
					identifier = identifier,
					outcome = outcome
				});
			}

			return CreateContentResult(new {
				IsSuccess = true,
				Result = webResult
			});
		}

		/// <summary>
		/// Импорт xpdl
		/// </summary>
		public async Task<object> ImportXPDL(System.Threading.CancellationToken cancellationToken, string objCode) {
			await DoPreImportInitialization(cancellationToken);

			IFormFile[] files = GetImportFiles();

			BPMNImportTaskModel model = new BPMNImportTaskModel(UserSession);
			var routes = await model.ImportXPDLAsync(files);

			// An empty route with link "-1" is loaded once as a template for all imported XPDL
			// routes.
			BPMNLoader loader = new BPMNLoader(OutcomeAdapter, m_documentSettingsAdapter, UserSession, new BPMNIdentifier(objCode, "-1"));
			var loadResult = await loader.Load(cancellationToken);

			int link = 0;
			List<BPMNEximImportRouteResult> result = new List<BPMNEximImportRouteResult>(); 
			foreach(var route in routes) {
				string routeLink = (--link).ToString();

				// Each route is filled into its own clone of the template dataset, so the routes
				// do not share one dataset.
				var ds = loadResult.Outcome.Data.Clone();
				BPMNXPDLRouteConverter.FillOutcome(route, ds);

				BPMNIdentifier identifier = new BPMNIdentifier(objCode, routeLink, null);
				DocumentEditOutcome outcome = new DocumentEditOutcome {
					Link = routeLink,
					Data = ds
				};

				BPMNDataPreparer dataPreparer = new BPMNDataPreparer(identifier, outcome, UserSession, m_documentSettingsAdapter);
				// The link is set before PrepareData, in the same order as in ImportRouter.
				dataPreparer.SetOutcomeLink(routeLink);
				dataPreparer.PrepareData();

				result.Add(new BPMNEximImportRouteResult {
					identifier = identifier,
					outcome = outcome
				});
			}

			// The list is returned directly, without the IsSuccess wrapper used by ImportRouter.
			return CreateContentResult(result);
		}

		/// <summary>
		/// Выполнит подготовку импорта BPMN. <br/>
		/// Проверит сессию и лицензию
		/// </summary>
		private async Task DoPreImportInitialization(System.Threading.CancellationToken cancellationToken) {
			await TryGetAuthUser();
			await CheckLicenseKey(cancellationToken);
		}

		/// <summary>
		/// Попытается получить и проверить наличие файлов из запроса для импорта
		/// </summary>
		private IFormFile[] GetImportFiles() {
			// A null or empty file collection throws, so the import models never receive an empty
			// array.
			var filesCollection = TryGetFilesFromRequest();
			if (filesCollection == null || filesCollection.Count == 0) {
				throw new System.Exception("Ошибка при выполнении операции: в сессии отсутствуют файлы для экспорта");
			}

			return filesCollection.ToArray();
		}

		/// <summary>
		/// The explicit route keeps the download address fixed under the controller name.
		/// </summary>
		[Route("{controller}/DownloadExportFile")]
		public ActionResult DownloadExportFile(string sessionId, string fileName) {
			try {
				// The file is found from its name and session id. An invalid model gives 404, and
				// any exception gives 410 with the exception message.
				var model = new EODDownloadModel(fileName, sessionId);
				if(!model.IsValid()) return NotFound("Файл не найден");

				return new FileActionResult(model.FilePath, model.FileName, model.MimeType, Logger);
			} catch(System.Exception e) {
				return StatusCode(410, e.Message);
			}
		}
		
		/// <summary>
		/// Pairs each imported route's identifier with its prepared outcome; built by ImportRouter
		/// and ImportXPDL.
		/// </summary>
		public class BPMNEximImportRouteResult {
			public BPMNIdentifier identifier;
			public DocumentEditOutcome outcome;
		}
	}
}
