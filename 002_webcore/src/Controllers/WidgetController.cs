/*
 * Loads widget data through the adapter's WiShowAsync and shapes it for the caller. LoadOutcome
 * keeps the data set only when it has at least three tables and the third has rows. For list
 * widgets it also appends to the title in the first table either the single account or the account
 * count, then wraps the data in an HtmlResult. LoadBPMNWidgetOutcome reads a link from the second
 * table, loads document info for that link and appends a copy of the first info table to the
 * outcome.
 */
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Allabex.Core.Data;
using Allabex.Core.DomainObjects.Adapters;
using Allabex.Core.DomainObjects;

namespace web_core.Controllers
{
    /// <summary>
    ///   Реализует контроллер индивидуальных объектов Widget
    /// </summary>
    public class WidgetController : BaseController<WidgetController, DesktopTreeAdapter>
    {
        public WidgetController(DesktopTreeAdapter outcomeAdapter, ILogger<BaseController<WidgetController, DesktopTreeAdapter>> logger, IUserSessionStorage userSessionStorage) : base(outcomeAdapter, logger, userSessionStorage) { }


		public async Task<object> LoadOutcome(WidgetSquery widgetSquery, CancellationToken cancellationToken)
        {
            string message = string.Empty;

            SchemableRelationalOutcome outcome = 
                            await OutcomeAdapter.WiShowAsync(CreateCommandArguments(), widgetSquery, cancellationToken);
            
            DataSet data = outcome.Data;
            
            // A missing or empty data set sets the not-found message. A set with fewer than three
            // tables, or with an empty third table, is dropped while the message stays empty.
            if (data == null || data.Tables.Count == 0)
            {
                message = "Вариант не найден";
                data = null;
            }
            else if (data.Tables.Count < 3 || data.Tables[2].Rows.Count == 0)
                data = null;

            // Уточняем заголовок для счетов
            if (data != null && widgetSquery.WidgetType == WidgetType.List && data.Tables.Count > 3)
            {
                // The list branch reads the fourth table and the first row of the first table; a
                // list result without the fourth table keeps its title.
                int count = data.Tables[3].Rows.Count;

                var title = data.Tables[0].Rows[0]["Title"];
                var countTitle = string.Empty;
                // For example, one row in the fourth table turns a title T into "T (value)", where
                // value is that row's caccount. Three rows instead add the selected-accounts
                // suffix with 3.
                if (count == 1)
                {
                    var acc = data.Tables[3].Rows[0];
                    countTitle = string.Format(" ({0})", acc["caccount"]);
                }
                else
                    countTitle = $" (Отобрано счетов: {count})";
                data.Tables[0].Rows[0]["Title"] = $"{title}{countTitle}";
            }
            return new HtmlResult(message, 0) { Data = data };
        }

        /// <summary>
        /// Вызывает у адаптера WiShowAsync и GetBPMNInfoDocAsync,
        /// чтобы получить результирующий набор данных BPMN-виджета
        /// </summary>
        public async Task<object> LoadBPMNWidgetOutcome(WidgetSquery widgetSquery, CancellationToken cancellationToken = default)
        {
            var args = CreateCommandArguments();

            SchemableRelationalOutcome outcome = await OutcomeAdapter.WiShowAsync(CreateCommandArguments(), widgetSquery, cancellationToken);

            // This branch needs more than four tables and at least one row in the second;
            // otherwise the outcome is returned as loaded.
            if (outcome != null && outcome.Data.Tables.Count > 4 && outcome.Data.Tables[1].Rows.Count > 0)
            {
                // A link that does not parse as an integer leaves routerLink at 0, and that value
                // is still passed to GetBPMNInfoDocAsync.
                int.TryParse(outcome.Data.Tables[1].Rows[0]["link"].ToString(), out int routerLink);

                DataSet docInfo = await OutcomeAdapter.GetBPMNInfoDocAsync(args, routerLink, cancellationToken);

                // The table is copied because a DataTable that already belongs to one DataSet
                // cannot be added to another. The copy is renamed Table8 before it is appended to
                // the outcome.
                DataTable docInfoTable = docInfo.Tables[0].Copy();
                docInfoTable.TableName = "Table8";

                outcome.Data.Tables.Add(docInfoTable);
            }
            
            return outcome;
        }
    }
}
