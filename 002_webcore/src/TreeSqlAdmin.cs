/*
 * Turns a tree of SQL admin navigation nodes into nested SqlAdminNode objects, each carrying its
 * display flags and a filtered context menu, and rebuilds a single navigation node from a
 * SqlAdminParam. GetTree walks the node list depth-first, calls GetNode for each node, and
 * recurses into direct children. GetNode calls GetNodeMenu, which asks the DbListModel for the
 * node's menu and converts it recursively through BuildNodeMenuItem. Menu entries are matched
 * against the shared DisabledContextMenuTaskNames list.
 */
using Allabex.Core.DomainModels.SQLAdmin;
using Allabex.Core.DomainObjects.Nodes;
using Allabex.Core.Localization;
using Allabex.Core.Tree;
using System;
using System.Collections.Generic;
using System.Linq;

namespace web_core
{
    public static class TreeSqlAdmin
    {
        /// <summary>
        /// Menu entries whose PluginName contains any of these substrings are removed; the match is
        /// case-sensitive, so "SqlQueryRunner" is also dropped because it contains "SqlQueryRun".
        /// </summary>
        private static string[] DisabledContextMenuTaskNames = new string[]
        {
            "SqlQueryManager",
            "SqlQueryRun",
            "DbObjects"
        };

        public class SQLAdminTree
        {
            public List<SqlAdminNode> nodes;
        }

        /// <summary>
        /// Each recursive call starts with an empty list, so only the first node of every sibling
        /// list can be pre-expanded. For example, a first root at depth 0 and its first child at
        /// depth 1 are expanded, but a node at depth 2 is not.
        /// </summary>
        public static SQLAdminTree GetTree(
            UserSession user,
            IEnumerable<INode<INavigationItem>> nodes,
            DbListModel model)
        {
            List<SqlAdminNode> sqlAdminNodes = new List<SqlAdminNode>();
            foreach (INode<INavigationItem> node in nodes)
            {
                SqlAdminNode sqlAdminNode = GetNode(user, node, (sqlAdminNodes.Count == 0) && (node.Depth < 2), model);
                if (node.DirectChildCount > 0)
                {
                    SQLAdminTree tree = GetTree(user, node.DirectChildren.Nodes, model);
                    sqlAdminNode.children = tree.nodes;
                }
                sqlAdminNodes.Add(sqlAdminNode);
            }
            return new SQLAdminTree
            {
                nodes = sqlAdminNodes
            };
        }

        private static SqlAdminNode GetNode(UserSession user, INode<INavigationItem> node, bool expand, DbListModel model)
        {
            // The cast throws if a node's Data is not a SqlAdminNavigationItem, so every node in
            // the tree, children included, must carry that type.
            SqlAdminNavigationItem item = (SqlAdminNavigationItem)node.Data;
            SqlAdminNodeType sqlAdminNodeType = item.SqlAdminNodeType;

            string img = item.Image?.ToLower();

            string iconClass = img is null ? null : "ks-icon-" + img;
            // The comparison ignores case and surrounding spaces. user.DataBase must be non-null,
            // because Trim is called on it directly; a null item name simply gives false.
            bool isCurrentDb = string.Equals(item.Name?.Trim().ToLower(), user.DataBase.Trim().ToLower());
            // This is an exact, case-sensitive match, so "gray" does not mark the database as
            // disabled.
            bool isDisabledDb = string.Equals(item.Color, "Gray");

            bool isLoadableBranch = sqlAdminNodeType == SqlAdminNodeType.DatabaseType || sqlAdminNodeType == SqlAdminNodeType.ObjectType;

            var menu = GetNodeMenu(node, model);

            return new SqlAdminNode
            {
                id = item.NodeId ?? "",
                text = item.Name,
                leaf = !node.HasChild,
                expandable = node.HasChild,
                expanded = node.HasChild && expand,
                @checked = null,
                iconCls = iconClass,
                isCurrentDb = isCurrentDb,
                isDisabledDb = isDisabledDb,
                isLoadableBranch = isLoadableBranch,
                INode = item,
                Menu = menu
            };
        }

        /// <summary>
        /// Returns null, not an empty array, when the model is null or gives no menu. Entries with
        /// a null PluginName are always kept.
        /// </summary>
        public static SqlAdminNodeMenuItem[] GetNodeMenu(INode<INavigationItem> node, DbListModel model)
        {
            var menu = model?.GetMenu(node);

            return
                menu?.DirectChildren.Nodes.Where(menuItem =>
                {
                    var taskName = menuItem.Data.PluginName;
                    return taskName is null || !DisabledContextMenuTaskNames.Any(name => taskName.Contains(name));
                })
                .Select(BuildNodeMenuItem).ToArray();
        }

        /// <summary>
        /// Copies one menu entry and recurses through all its descendants. Checked stays null when
        /// the source has no value, and Children stays null for entries without children.
        /// </summary>
        private static SqlAdminNodeMenuItem BuildNodeMenuItem(INode<INavigationItem> menuItem)
        {
            var result = new SqlAdminNodeMenuItem
            {
                Name = menuItem.Data.Name,
                NodeStyle = menuItem.Data.NodeStyle,
                PluginName = menuItem.Data.PluginName
            };

            if (menuItem.Data.Checked.HasValue)
            {
                result.Checked = menuItem.Data.Checked.Value;
            }

            if (menuItem.HasChild)
            {
                result.Children = menuItem.DirectChildren.Nodes.Select(BuildNodeMenuItem).ToArray();
            }

            return result;
        }

        /// <summary>
        /// Builds a new tree that has node.INode as its only top-level child and returns that node.
        /// Only the direct children listed in node.children are attached; their own children lists
        /// are not read.
        /// </summary>
        public static INode<INavigationItem> GetInode(SqlAdminParam node)
        {
            var tree = NodeTree<INavigationItem>.Provider.NewTree();
            var treeNode = tree.AddChild(node.INode);
            if (node.children != null)
            {
                foreach (SqlAdminParam item in node.children)
                {
                    treeNode.AddChild(item.INode);
                }
            }

            return tree.DirectChildren.Nodes.FirstOrDefault();
        }
    }

    public class SqlAdminNode
    {
        public string id;
        public string text;
        public bool leaf;
        public string iconCls;
        public string cls;
        public bool expandable;
        public bool expanded;
        public bool? @checked;
        public bool isCurrentDb;
        public bool isDisabledDb;
        public bool isLoadableBranch;
        public SqlAdminNodeMenuItem[] Menu;

        public SqlAdminNavigationItem INode;
        public List<SqlAdminNode> children;
    }

    public class SqlAdminNodeMenuItem
    {
        public string Name;
        public UINodeStyle NodeStyle;
        public string PluginName;
        public SqlAdminNodeMenuItem[] Children;
        public bool? Checked;
    }

    public class SqlAdminParam
    {
        public SqlAdminNavigationItem INode;
        public List<SqlAdminParam> children;
    }
}
