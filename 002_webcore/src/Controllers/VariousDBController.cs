/*
 * Loads a list of database entries through the adapter, then fetches report variants over a
 * connection built from one chosen entry. GetList turns each row of a single-table result into a
 * VariousDbItem. GetVariants builds connection settings from such an item and the session's own
 * settings, then returns the first result table.
 */
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Allabex.Core;
using Allabex.Meta.DomainObjects.Adapters;
using Allabex.Core.Data;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;
using Allabex.Meta.DomainObjects.Items;

namespace web_core.Controllers
{
    /// <summary>
    ///   Реализует контроллер индивидуальных объектов PrintFromVariousDB
    /// </summary>
    public class VariousDBController : BaseController<VariousDBController, PrintFromVariousDBAdapter>
    {
        public VariousDBController(PrintFromVariousDBAdapter outcomeAdapter, ILogger<BaseController<VariousDBController, PrintFromVariousDBAdapter>> logger, IUserSessionStorage userSessionStorage) : base(outcomeAdapter, logger, userSessionStorage) { }

		public async Task<List<VariousDbItem>> GetList(ReportVariantIdentifier identifier, CancellationToken cancellationToken)
        {
            List<VariousDbItem> res = new();
            RelationalOutcome outcome = await OutcomeAdapter.LoadOutcomeAsync(CreateCommandArguments(), identifier, cancellationToken );
            // Rows are read only when the result has exactly one table. A null outcome, null data
            // or any other table count gives an empty list rather than null.
            if (outcome?.Data?.Tables?.Count == 1)
            {
                DataRowCollection rows = outcome?.Data?.Tables[0].Rows;
                if (rows != null)
                    foreach(DataRow row in rows)
                        res.Add(new VariousDbItem(row));
            }

            return res;
        }

        public async Task<DataTable> GetVariants(VariousDbItem variousDbItem, string squeryCode, bool isMaket = true, CancellationToken cancellationToken = default)
        {
            ConnectionSettings connection = variousDbItem.GetConnectionSettings(UserSession.ConnectionSettings, ApplicationType.Dx);
            // The query code and the isMaket flag are passed as positional arguments in that
            // order, and isMaket defaults to true.
            RelationalOutcome variants = await OutcomeAdapter.GetVariantsAsync(new CommandArguments(connection) { Arguments = new object[] { squeryCode, isMaket } }, cancellationToken);
            // Only the first table is returned; with no tables the method returns null, so callers
            // must check for it.
            if (variants.Data.Tables.Count > 0)
                return variants.Data.Tables[0];

            return null;
        }
    }
}
