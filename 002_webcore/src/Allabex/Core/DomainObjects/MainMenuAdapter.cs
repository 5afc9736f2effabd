/*
 * Loads the user's main menu. It first reads a single modification stamp. When the caller asks for
 * verification and the stamp is not newer than the client's time, it returns only the stamp.
 * Otherwise it queries the rows for the requested menu code that are shared or owned by the
 * current database user, and builds a tree. BuildTree groups the rows by parent key, then
 * AddChildren walks down from key 0 and attaches each item through the add function of its parent
 * node.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.DomainObjects.Abstract.Adapters;
using Allabex.Core.DomainObjects.MainMenu.Model;
using Allabex.Core.DomainObjects.Nodes;
using Allabex.Core.DomainObjects.OutcomeIdentifiers;
using Allabex.Core.Tree;

namespace Allabex.Core.DomainObjects
{
    /// <summary>
    /// Главное меню из таблицы dbo.main_menu: пункты, видимые пользователю подключения, и время
    /// последнего изменения меню (dbo.main_menu_stamp).
    /// </summary>
    public class MainMenuAdapter : IAdapter
    {
        private const string STAMP_SQL = "SELECT modified FROM dbo.main_menu_stamp WHERE id = 1";

        private const string MENU_SQL =
            "SELECT link, parent_link, name, image, code FROM dbo.main_menu " +
            "WHERE menu_code = $1 AND (user_name IS NULL OR user_name = current_user) " +
            "ORDER BY sort_order, link";

        /// <summary>
        /// Загружает меню. При <see cref="CommandArguments.NeedVerification"/> меню, не изменявшееся
        /// позже <see cref="CommandArguments.ModificationTime"/>, возвращается без дерева с признаком
        /// <see cref="MainMenuOutcome.IsNotModified"/>.
        /// </summary>
        public async Task<MainMenuOutcome> LoadOutcomeAsync(CommandArguments args, MainMenuIdentifier identifier, CancellationToken cancellationToken = default)
        {
            var stamp = await AdapterSql.ScalarAsync(args, STAMP_SQL, cancellationToken);
            // A missing stamp becomes DateTime.MinValue, the earliest possible value, so it never
            // counts as newer than the client's time.
            var modificationTime = stamp == null ? DateTime.MinValue : (DateTime)stamp;

            // Equal times count as unchanged: a stamp of 10:00 against a client time of 10:00
            // returns no tree.
            if (args.NeedVerification && modificationTime <= args.ModificationTime)
            {
                return new MainMenuOutcome { IsNotModified = true, ModificationTime = modificationTime };
            }

            var rows = await AdapterSql.TableAsync(args, MENU_SQL, cancellationToken, identifier.MenuCode);
            return new MainMenuOutcome { ModificationTime = modificationTime, Tree = BuildTree(rows) };
        }

        /// <summary>
        /// Дерево из строк (link, parent_link, ...): пункт без родителя — верхнего уровня; пункт,
        /// родитель которого пользователю не виден, в дерево не попадает вместе с потомками.
        /// </summary>
        private static ITree<INavigationItem> BuildTree(DataTable rows)
        {
            var children = new Dictionary<int, List<DataRow>>();
            foreach (DataRow row in rows.Rows)
            {
                // A null parent_link maps to key 0, the root key. Top-level rows therefore share
                // one list, and each list keeps the query order of sort_order, then link.
                var parent = row["parent_link"] is DBNull ? 0 : Convert.ToInt32(row["parent_link"]);
                if (!children.TryGetValue(parent, out var list))
                {
                    children[parent] = list = new List<DataRow>();
                }

                list.Add(row);
            }

            var tree = new NodeTree<INavigationItem>();
            // The walk starts only from key 0. A row whose parent_link never appears as a link
            // among the rows is never reached, and neither are its descendants.
            AddChildren(children, 0, tree.AddChild);
            return tree;
        }

        private static void AddChildren(Dictionary<int, List<DataRow>> children, int parent, Func<INavigationItem, INode<INavigationItem>> add)
        {
            if (!children.TryGetValue(parent, out var rows))
            {
                return;
            }

            foreach (var row in rows)
            {
                var link = Convert.ToInt32(row["link"]);
                // Image and code use "as string", so DBNull gives null. Name goes through
                // Convert.ToString, which gives an empty string for DBNull.
                var node = add(new NavigationItem
                {
                    NodeId = link.ToString(),
                    Name = Convert.ToString(row["name"]),
                    Image = row["image"] as string,
                    Code = row["code"] as string
                });
                // Recurses with this row's link as the parent key and this node's AddChild as the
                // add function, so the matching rows hang under this node.
                AddChildren(children, link, node.AddChild);
            }
        }
    }
}
