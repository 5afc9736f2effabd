/*
 * Passes document-search filter requests to GetDocFilterAdapter, with command arguments built by
 * the base controller. GetData returns the adapter's loaded outcome as is, while FilterText
 * reduces the filter condition to its string list.
 */
using Allabex.Meta.DomainObjects.Adapters.MacroAdapters;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers.MacroIdentifiers;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace web_core.Controllers
{
    public class FindDocumentController : BaseController<FindDocumentController, GetDocFilterAdapter>
    {
        public FindDocumentController(GetDocFilterAdapter outcomeAdapter, ILogger<BaseController<FindDocumentController, GetDocFilterAdapter>> logger,
            IUserSessionStorage userSessionStorage)
            : base(outcomeAdapter, logger, userSessionStorage)
        {
        }

        public async Task<object> GetData(GetDocFilterIdentifier identifier)
        {
            return await OutcomeAdapter.LoadOutcomeAsync(CreateCommandArguments(),
                identifier);
        }

        public async Task<object> FilterText(GetDocFilterIdentifier identifier)
        {
            var result = await OutcomeAdapter.GetFilterConditionAsync(CreateCommandArguments(), identifier);
            // Only the string list is returned, not the whole condition result.
            return result.StrList;
        }
    }
}
