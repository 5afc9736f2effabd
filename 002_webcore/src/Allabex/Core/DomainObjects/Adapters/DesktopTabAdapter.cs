/*
 * Finds the display names of desktop shortcut sources. The DesktopGroupNode list in the first
 * argument is reduced to its distinct integer SourceLink values, and those values are sent as one
 * array parameter to a query on dbo.object_var. The result has one row per link found in the
 * database.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.DomainObjects.Abstract.Adapters;
using Allabex.Core.DomainObjects.Desktop;

namespace Allabex.Core.DomainObjects.Adapters
{
    /// <summary>
    /// Ярлыки рабочего стола.
    /// </summary>
    public class DesktopTabAdapter : IAdapter
    {
        /// <summary>
        /// Наименования источников ярлыков (вариантов dbo.object_var). Аргументы: [List&lt;DesktopGroupNode&gt;].
        /// Таблица (link, name) для числовых ссылок, которые есть в базе.
        /// </summary>
        public async Task<RelationalOutcome> GetDocNameAsync(CommandArguments args, CancellationToken cancellationToken = default)
        {
            // If the argument list is missing or empty, or the first argument is not a sequence of
            // DesktopGroupNode, the node sequence is empty instead of throwing.
            var nodes = (args.Arguments?.Length > 0 ? args.Arguments[0] as IEnumerable<DesktopGroupNode> : null) ?? Enumerable.Empty<DesktopGroupNode>();
            // Null nodes and links that do not parse as invariant-culture integers are dropped,
            // and duplicates are removed. For example, links "12", "abc", "12" become [12]. An
            // empty array makes "= ANY($1)" match nothing, so the table comes back with no rows.
            var links = nodes
                .Select(node => int.TryParse(node?.SourceLink, NumberStyles.Integer, CultureInfo.InvariantCulture, out var link) ? (int?)link : null)
                .Where(link => link.HasValue)
                .Select(link => link.Value)
                .Distinct()
                .ToArray();

            // The link is cast to varchar, so the returned key has the same string form as
            // SourceLink.
            return new RelationalOutcome(await AdapterSql.DataSetAsync(args,
                "SELECT link::varchar AS link, name FROM dbo.object_var WHERE link = ANY($1)", cancellationToken, links));
        }
    }
}
