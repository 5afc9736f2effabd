using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.DomainObjects.Abstract.Adapters;
using Allabex.Core.DomainObjects.OutcomeIdentifiers;

namespace Allabex.Core.DomainObjects.Adapters
{
    /// <summary>
    /// Пользователи и группы комплекса (dbo.users_groups) для дерева: группы на верхнем уровне с их
    /// пользователями, и пользователи вне групп.
    /// </summary>
    public class UsersGroupsAdapter : IAdapter
    {
        private const string TreeSql =
            "SELECT g.link, 0 AS parent_link, g.name, g.user_type, g.uid::text AS uid, g.note, " +
            "(SELECT count(*) FROM dbo.users_group_member m WHERE m.group_link = g.link)::integer AS users_count " +
            "FROM dbo.users_groups g WHERE g.user_type = 1 AND ($1 OR EXISTS (" +
            "SELECT 1 FROM dbo.users_group_member m JOIN dbo.users_groups u ON u.link = m.user_link WHERE m.group_link = g.link AND dbo.user_id(u.name) = $2)) " +
            "UNION ALL " +
            "SELECT u.link, m.group_link, u.name, u.user_type, u.uid::text, u.note, NULL " +
            "FROM dbo.users_groups u JOIN dbo.users_group_member m ON m.user_link = u.link " +
            "WHERE u.user_type = 0 AND ($1 OR dbo.user_id(u.name) = $2) " +
            "UNION ALL " +
            "SELECT u.link, 0, u.name, u.user_type, u.uid::text, u.note, NULL FROM dbo.users_groups u " +
            "WHERE u.user_type = 0 AND NOT EXISTS (SELECT 1 FROM dbo.users_group_member m WHERE m.user_link = u.link) AND ($1 OR dbo.user_id(u.name) = $2) " +
            "ORDER BY user_type DESC, name";

        /// <summary>
        /// Строки дерева (link, parent_link — 0 у верхнего уровня, name, user_type — 1 у группы, uid, note,
        /// users_count у группы). Режим <see cref="UsersGroupsMode.AdvancedNodes"/> — все пользователи и
        /// группы; <see cref="UsersGroupsMode.SimpleNodes"/> — пользователь
        /// <see cref="UsersGroupsIdentifier.UserId"/> (dbo.user_id) и его группы.
        /// </summary>
        public async Task<RelationalOutcome> LoadOutcomeAsync(CommandArguments args, UsersGroupsIdentifier identifier, CancellationToken cancellationToken = default)
        {
            var treeArgs = new CommandArguments(args.ConnectionSettings, args.LicensingMode)
            {
                Arguments = new object[] { identifier.Mode == UsersGroupsMode.AdvancedNodes, identifier.UserId }
            };
            return new RelationalOutcome(await DataProvider.GetDataSetAsync(treeArgs, CommandType.Text, TreeSql, cancellationToken));
        }
    }
}
