/*
 * Builds a navigation tree of users and groups from the flat rows of the first table in a data
 * set, linking each row to its parent through the parent_link column.
 * BuildNavigationTreeOutcomeAsync starts at the given parentLink. AddChildren then recurses only
 * into group rows (user_type 1), handing each new group node's AddChild down so that the next
 * level attaches beneath that group. No database is touched, so the result is returned as an
 * already completed task.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.DomainObjects.Abstract.Adapters;
using Allabex.Core.DomainObjects.Nodes;
using Allabex.Core.DomainObjects.OutcomeIdentifiers;
using Allabex.Core.Tree;
using Allabex.Meta.DomainObjects;

namespace Allabex.Core.DomainObjects.Adapters
{
    /// <summary>
    /// Дерево пользователей и групп из строк <see cref="UsersGroupsAdapter"/>.
    /// </summary>
    public class UsersGroupsTreeAdapter : IAdapter
    {
        /// <summary>
        /// Дерево из строк первой таблицы набора: потомки <paramref name="parentLink"/> — верхний
        /// уровень, пользователи группы — её потомки.
        /// </summary>
        public Task<NavigationTreeOutcome> BuildNavigationTreeOutcomeAsync(CommandArguments args, UsersGroupsIdentifier identifier, DataSet dataSet,
            int parentLink, string expandedNodes, CancellationToken cancellationToken = default)
        {
            var tree = new NodeTree<INavigationItem>();
            // A null data set or one with no tables yields an empty tree instead of an exception.
            if (dataSet != null && dataSet.Tables.Count > 0)
            {
                // The rows are copied into a list once because AddChildren scans the whole list
                // again at every level.
                var rows = dataSet.Tables[0].Rows.Cast<DataRow>().ToList();
                AddChildren(rows, parentLink, tree.AddChild);
            }

            return Task.FromResult(new NavigationTreeOutcome { Tree = tree });
        }

        private static void AddChildren(List<DataRow> rows, int parentLink, Func<INavigationItem, INode<INavigationItem>> add)
        {
            // Each call filters every row by parent_link, so one level costs a full pass over the
            // list; a DBNull parent_link would make Convert.ToInt32 throw.
            foreach (var row in rows.Where(row => Convert.ToInt32(row["parent_link"]) == parentLink))
            {
                var link = Convert.ToInt32(row["link"]);
                var isGroup = Convert.ToInt32(row["user_type"]) == 1;
                // A group's NodeId is its link alone, while a user's NodeId is prefixed with its
                // parent link. For example, user 7 under group 3 gets "3_7" and under parentLink 0
                // gets "0_7", so a user listed in two groups still gets two distinct ids. A DBNull
                // users_count becomes null.
                var node = add(new UsersGroupsItem
                {
                    NodeId = isGroup ? link.ToString(CultureInfo.InvariantCulture) : parentLink.ToString(CultureInfo.InvariantCulture) + "_" + link.ToString(CultureInfo.InvariantCulture),
                    Name = Convert.ToString(row["name"]),
                    DefaultName = Convert.ToString(row["name"]),
                    Image = isGroup ? "users" : "user",
                    Type = isGroup ? UsersGroupsItem.GROUP : UsersGroupsItem.USER,
                    UID = row["uid"] as string,
                    Note = row["note"] as string,
                    Link_Su = link.ToString(CultureInfo.InvariantCulture),
                    UsersCount = row["users_count"] is DBNull ? (int?)null : Convert.ToInt32(row["users_count"]),
                    DataRow = row
                });
                // Only groups recurse, with their own link as the new parent; user rows are always
                // leaves.
                if (isGroup)
                {
                    AddChildren(rows, link, node.AddChild);
                }
            }
        }
    }
}
