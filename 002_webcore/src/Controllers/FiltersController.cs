/*
 * Exports and imports client filter sets as JSON files and passes filter load, save and clear
 * requests on to FilterListAdapter. Export returns the filters string the client sent, as UTF-8
 * bytes, without parsing it. Import parses the first uploaded file into ClientFilter entries and
 * returns them to the client. The remaining actions build command arguments through the base
 * controller and await the adapter.
 */
using Allabex.Core.Serialization.Json;
using Allabex.Meta.DomainObjects.Adapters;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;
using Allabex.Meta.Web.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Meta.DomainObjects;

namespace web_core.Controllers
{
    public class FiltersController : BaseController<FiltersController, FilterListAdapter>
    {
        public FiltersController(FilterListAdapter outcomeAdapter, ILogger<BaseController<FiltersController, FilterListAdapter>> logger,
            IUserSessionStorage userSessionStorage)
            : base(outcomeAdapter, logger, userSessionStorage)
        {
        }

        public FileResult Export(string filters, string state)
        {
            // An empty state leaves a double underscore, e.g. "filters__dd.MM.yyyy_HHmmss.json";
            // the time is the server's local clock.
            string fileName = string.Format("filters_{0}_{1}.json", string.IsNullOrEmpty(state) ? "" : state,
                DateTime.Now.ToString("dd.MM.yyyy_HHmmss"));
			return File(Encoding.UTF8.GetBytes(filters), "application/octet-stream", fileName);
        }

        [HttpPost]
        public async Task<ActionResult> Import()
        {
            try
            {
                HttpContext context = HttpContext;
                // Thrown so that a missing file is reported in the same JSON error shape as a
                // parse failure.
                if (context.Request.Form.Files.Count == 0)
                    throw new Exception("Нет файла [Request.Form.Files=0]");
                // Only the first uploaded file is read.
                IFormFile file = context.Request.Form.Files[0];
				using (StreamReader reader = new StreamReader(file.OpenReadStream()))
                {
                    string json = await reader.ReadToEndAsync();
					// The file must hold an array of objects shaped like ClientFilter.
					var filters = JavaScriptDeserializer.DeserializeFromJson<List<ClientFilter>>(json);
					return Json(new { success = true, filters });
                }
            }
            catch (Exception ex)
            {
                // Failures return success false together with the logged error details.
                return Json(new { success = false, error = true, errorInfo = await CreateAndLogError(ex, "Ошибка выполнения операции") });
            }
        }
        
        public async Task<object> LoadOutcomeFilter(FilterListIdentifier identifier, CancellationToken cancellationToken = default)
        {
            var result = await OutcomeAdapter.LoadOutcomeAsync(CreateCommandArguments(), identifier, cancellationToken);
            // The identifier is sent back with the result so the client can match each response to
            // its request.
            return new {identifier, result};
        }

        public async Task<object> SaveFilterAndRefreshList(DataSet data)
        {
            return await OutcomeAdapter.SaveFilterAndRefreshListAsync(CreateCommandArguments(data));
        }

        public async Task<object> ClearFilter(int filterLink)
        {
            // The current session's user id goes along with the filter link.
            return await OutcomeAdapter.ClearFilterAsync(CreateCommandArguments(filterLink, UserSession.Id));
        }


        /// <summary>
        /// Target type of the deserialization in Import; the parsed list is returned to the client
        /// as is.
        /// </summary>
        public class ClientFilter
		{
			public List<ExtColumnFilter> filters;
			public string union;
			public string any;
            public string name;
		}
    }
}
