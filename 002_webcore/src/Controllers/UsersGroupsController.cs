/*
 * Returns the users-and-groups navigation tree as JSON under the key header. GetUsersTree loads
 * the raw data through UsersGroupsAdapter and narrows it for non-administrators. The separately
 * injected UsersGroupsTreeAdapter then builds tree nodes from that data, using the same arguments
 * and identifier.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core;
using Allabex.Core.DomainObjects;
using Allabex.Core.DomainObjects.OutcomeIdentifiers;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Mvc;
using Allabex.Core.Data;
using CacheManager.Core.Internal;
using Allabex.Core.DomainObjects.Adapters;
using Allabex.Core.DomainObjects.Nodes;
using Allabex.Core.Tree;
using System.Text.Json;

namespace web_core.Controllers
{
    public class UsersGroupsController : BaseController<UsersGroupsController, UsersGroupsAdapter>
    {
        private readonly UsersGroupsTreeAdapter m_usersGroupsTreeAdapter;
        public UsersGroupsController(UsersGroupsAdapter outcomeAdapter, ILogger<BaseController<UsersGroupsController, UsersGroupsAdapter>> logger, IUserSessionStorage userSessionStorage, UsersGroupsTreeAdapter usersGroupsTreeAdapter) : base(outcomeAdapter, logger, userSessionStorage)
        {
            m_usersGroupsTreeAdapter = usersGroupsTreeAdapter;
        }
        public async Task<IActionResult> GetUsersTree(CancellationToken cancellationToken, string mode, string objCode)
        {
            // The parse result is ignored, so an unknown or empty mode leaves modeEnum at the
            // enum's default value.
            Enum.TryParse<UsersGroupsMode>(mode, true, out UsersGroupsMode modeEnum);
            var user = UserSession;

            var ugi = new UsersGroupsIdentifier() { Mode = modeEnum, UserId = user.Id, ObjectCode = objCode };

            var args = new CommandArguments(UserSession.DataSource);
            var res = await OutcomeAdapter.LoadOutcomeAsync(args, ugi, cancellationToken);
            // для обычных пользователей выводятся только группы (группировки тоже выводятся)
            if (!user.IsAdmin)
            {
                // Filtering needs a first table with a user_type column; without one, non-admins
                // get the data unfiltered.
                if (res.Data.Tables.Count > 0 && res.Data.Tables[0].Columns.Contains("user_type"))
                {
                    // Only rows with user_type 1 remain.
                    var groupRows = res.Data.Tables[0].Select("user_type = 1");
                    // CopyToDataTable throws on no rows: a user who sees no group gets an empty table.
                    DataTable filteredDataTable = groupRows.Length > 0 ? groupRows.CopyToDataTable() : res.Data.Tables[0].Clone();
                    // All tables are replaced by the single filtered one, so any other tables in
                    // the set are dropped.
                    res.Data.Tables.Clear();
                    res.Data.Tables.Add(filteredDataTable);
                }
            }
            // The tree is built from res.Data, so the filtering above decides which nodes a
            // non-admin sees.
            var treeOutcome = await m_usersGroupsTreeAdapter.BuildNavigationTreeOutcomeAsync(args, ugi, res.Data, 0, null, cancellationToken);
            var inodes = treeOutcome.Tree.DirectChildren.Nodes;
            // Only the root's direct children are converted for the response.
            var treeGroups = TreeNavigation.GetTree(inodes, string.Empty);
            return Json(new { header = treeGroups });
        }
    }
}
