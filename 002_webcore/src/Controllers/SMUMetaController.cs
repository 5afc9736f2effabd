/*
 * Exposes two read operations. Each builds an identifier and command arguments from the session's
 * data source and hands loading to an adapter obtained from the base controller.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.DomainObjects;
using Allabex.Meta.DomainObjects;
using Allabex.Meta.DomainObjects.Adapters;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace web_core.Controllers
{
    public class SMUMetaController : BaseController<SMUMetaController>
    {
        public SMUMetaController(ILogger<SMUMetaController> logger, IUserSessionStorage userSessionStorage) : base(logger, userSessionStorage)
        {
        }

        public async Task<object> Document_StatusHistory(string code, List<string> links, CancellationToken cancellationToken)
        {

            // The second constructor argument is always an empty string here, so only the code and
            // the links vary per call.
            var identifier = new DocumentStatusIdentifier(code, string.Empty)
            {
                Links = links
            };

            var arguments = new CommandArguments(UserSession.DataSource);
            var adapter = GetAdapter<DocumentStatusAdapter>();
            return await adapter.GetHistoryAsync(arguments, identifier, cancellationToken);
        }

        public async Task<object> ExecuteQuery(ExecuteQueryIdentifier identifier, bool hasLinks, CancellationToken cancellationToken)
        {
            // Clears Links on the caller's identifier object itself. When hasLinks is false, the
            // adapter receives null Links whatever the request carried.
            if (!hasLinks)
                identifier.Links = null;
            var arguments = new CommandArguments(UserSession.DataSource);
            return await GetAdapter<ExecuteQueryAdapter>().LoadOutcomeAsync(arguments, identifier, cancellationToken);
        }
    }
}
