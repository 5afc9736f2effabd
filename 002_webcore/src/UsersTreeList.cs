/*
 * Converts navigation nodes holding users-and-groups items into nested UsersGroupsTreeNode
 * objects. Each node's display fields are copied from its item, and whether it has children is
 * read from the item's data row when possible. A null entry in the input becomes a fixed
 * placeholder node. Recursion into children happens only when proxyNode is false.
 */
using Allabex.Core.DomainObjects.Nodes;
using Allabex.Core.Localization;
using Allabex.Core.Tree;
using System.Collections.Generic;

namespace web_core
{
    public class UsersGroupsTreeNode
    {
        public string id;
        public string text;
        public bool leaf;
        public string iconCls;
        public string cls;
        public bool expandable;
        public bool? @checked;
        public UsersGroupsItem INode;
        public string UID;
        public string DefaultName;
        public string Note;
        public string Type;
        public string Link_Su;
        public int? UsersCount;
        public List<UsersGroupsTreeNode> children;
    }

    public static class UsersTreeList
    {
        /// <summary>
        /// With proxyNode set to true, only the given level is converted and no children lists are
        /// attached. With it false, descendants are converted to any depth.
        /// </summary>
        public static List<UsersGroupsTreeNode> GetTree(IEnumerable<INode<INavigationItem>> nodes, bool proxyNode = false)
        {
            List<UsersGroupsTreeNode> usersGroupsTreeNodes = new List<UsersGroupsTreeNode>();
            foreach (INode<INavigationItem> node in nodes)
            {
                UsersGroupsTreeNode usersGroupsTreeNode = GetNode(node);
                // The null-conditional check handles null entries in the input, which GetNode
                // turns into placeholders without children.
                if ((node?.DirectChildCount > 0) && !proxyNode)
                {
                    usersGroupsTreeNode.children = GetTree(node.DirectChildren.Nodes, proxyNode);
                }
                usersGroupsTreeNodes.Add(usersGroupsTreeNode);
            }
            return usersGroupsTreeNodes;
        }

        private static UsersGroupsTreeNode GetNode(INode<INavigationItem> node)
        {
            // The placeholder uses id "-1", is always a leaf, and shows a no-access icon instead
            // of real item data.
            if (node == null)
            {
                return new UsersGroupsTreeNode 
                { 
                    id = "-1",
                    text = "Нет доступа",
                    leaf = true,
                    iconCls = "nav_ic_access_no"
                };
            }

            UsersGroupsItem item = (UsersGroupsItem)node.Data;

            string img = item.Image;

            // The "___has_child" column wins over "haschild", and the node's own HasChild is used
            // only when neither column exists. Values are compared as text, so an integer 1 counts
            // as true, while a DBNull (whose text is empty) or 0 counts as false.
            bool haschild =
                item.DataRow.Table.Columns.Contains("___has_child") ? item.DataRow["___has_child"]?.ToString() == "1" :
                item.DataRow.Table.Columns.Contains("haschild") ? item.DataRow["haschild"]?.ToString() == "1" :
                node.HasChild;

            return new UsersGroupsTreeNode
            {
                id = item.NodeId,
                text = item.Name,
                leaf = !haschild,
                iconCls = img != null ? "ks-icon-" + img : null,
                @checked = item.Checked,
                expandable = haschild,
                INode = item,
                UID = item.UID,
                DefaultName = item.DefaultName,
                Note = item.Note,
                Type = item.Type,
                Link_Su = item.Link_Su,
                UsersCount = item.UsersCount
            };
        }
    }
}
