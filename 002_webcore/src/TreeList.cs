/*
 * Turns a navigation node tree into dynamic objects for a client-side tree, with each node's
 * children nested under it. GetTree walks the nodes depth-first and passes each one to GetNode,
 * which copies the node's data row into a dynamic object and then sets the tree display fields on
 * it. A null node becomes a fixed "no access" leaf.
 */
using System.Collections.Generic;
using Allabex.Core.Data;
using Allabex.Core.DomainObjects.Nodes;
using Allabex.Core.Tree;
using Allabex.Meta.DomainObjects.Items;

namespace web_core
{
    public static class TreeList
    {
        /// <summary>
        /// When proxyNode is true, only the given level is converted and no children are attached.
        /// When it is false, the method recurses into each node's direct children.
        /// </summary>
        public static List<dynamic> GetTree(IEnumerable<INode<INavigationItem>> nodes, bool proxyNode = false)
        {
            var result = new List<dynamic>();

            foreach (var node in nodes)
            {
                var treeNode = GetNode(node);

                if (node?.DirectChildCount > 0 && !proxyNode)
                {
                    treeNode.children = GetTree(node.DirectChildren.Nodes, proxyNode);
                }

                result.Add(treeNode);
            }

            return result;
        }
        private static dynamic GetNode(INode<INavigationItem> node)
        {
            if (node == null)
            {
                return new
                {
                    id = "-1",
                    text = "Нет доступа",
                    leaf = true,
                    iconCls = "nav_ic_access_no"
                };
            }

            // The cast requires node.Data to be a ListTreeItem, because its DataRow is read next.
            var treeNodeObject = (ListTreeItem)node.Data;
            dynamic treeNodeObjectDictionary = UtilsConvert.DictionaryToObject(treeNodeObject.DataRow.ToDictionary());
            // The child flag comes from a "___has_child" column if the row's table has one,
            // otherwise from "haschild", otherwise from node.HasChild. Only the string "1" counts
            // as true, so 0 or DBNull makes the node a leaf.
            var hasChild = treeNodeObject.DataRow.Table.Columns.Contains("___has_child") ? treeNodeObject.DataRow["___has_child"]?.ToString() == "1" : treeNodeObject.DataRow.Table.Columns.Contains("haschild") ? treeNodeObject.DataRow["haschild"]?.ToString() == "1" : node.HasChild;
            treeNodeObjectDictionary.id = treeNodeObject.NodeId ?? "";
            treeNodeObjectDictionary.text = treeNodeObject.Name.Replace("'", "\"").Replace("\r", " ").Replace("\n", "") ?? "";
            treeNodeObjectDictionary.qtip = treeNodeObjectDictionary.text;
            treeNodeObjectDictionary.iconCls = string.IsNullOrEmpty(treeNodeObject.Image) ? null : "ks-icon-" + treeNodeObject.Image.ToLower();
            treeNodeObjectDictionary.ExtractData = true;
            treeNodeObjectDictionary.expandable = hasChild;
            treeNodeObjectDictionary.x_Code = treeNodeObject.Code;
            treeNodeObjectDictionary.leaf = !hasChild;
            treeNodeObjectDictionary.INode = treeNodeObject;
            return treeNodeObjectDictionary;
        }
    }
}
