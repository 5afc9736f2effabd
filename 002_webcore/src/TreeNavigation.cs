/*
 * Builds client tree node lists from navigation node hierarchies, in two variants.
 * TreeNavigation.GetTree recurses depth-first and gives each node a link back to its parent, so
 * the resulting graph is cyclic and depends on reference-preserving JSON serialization.
 * TreeNavigationCheck.GetTree recurses the same way without parent links. It adds a checked flag,
 * a text colour and a font style taken from the concrete NavigationItem. In both variants a null
 * node becomes a fixed "no access" leaf.
 */
using System.Collections.Generic;
using System.Drawing;
using Allabex.Core.DomainObjects.Nodes;
using Allabex.Core.Tree;
using Newtonsoft.Json;
namespace web_core
{
    public static class TreeNavigation
    {
        public static List<WebAccessNode> GetTree(IEnumerable<INode<INavigationItem>> nodes, string expandedNodes = null)
        {
            return GetTree(nodes, null, expandedNodes);
        }
        /// <summary>
        /// A child list is built only after its parent's WebAccessNode exists, so each child can
        /// receive that parent as parentNode. Top-level nodes get a null parent.
        /// </summary>
        private static List<WebAccessNode> GetTree(IEnumerable<INode<INavigationItem>> nodes, WebAccessNode parentNode, string expandedNodes)
        {
            var result = new List<WebAccessNode>();

            foreach (var node in nodes)
            {
                var treeNode = GetNode(node, parentNode, expandedNodes);

                // A null node became the "no access" leaf and has no children to read.
                if (node?.DirectChildCount > 0)
                {
                    treeNode.children = GetTree(node.DirectChildren.Nodes, treeNode, expandedNodes);
                }

                result.Add(treeNode);
            }

            return result;
        }
        private static WebAccessNode GetNode(INode<INavigationItem> node, WebAccessNode parentNode, string expandedNodes)
        {
            if (node == null)
            {
                return new WebAccessNode
                {
                    id = "-1",
                    text = "Нет доступа",
                    leaf = true,
                    iconCls = "nav_ic_access_no"
                };
            }

            var treeNodeObject = node.Data;
            
            // leaf and expandable both come from node.HasChild and are always opposites. qtip
            // keeps the raw name, while text turns single quotes into double quotes, carriage
            // returns into spaces and drops line feeds. For example, "A'b\r\nc" gives the text A"b
            // c.
            return new WebAccessNode
            {
                id = treeNodeObject.NodeId,
                text = treeNodeObject.Name.Replace("'", "\"").Replace("\r", " ").Replace("\n", ""),
                qtip = treeNodeObject.Name,
                leaf = !node.HasChild,
                iconCls = !string.IsNullOrEmpty(treeNodeObject.Image) ? "ks-icon-" + treeNodeObject.Image.ToLower() : null,
                expandable = node.HasChild,
                x_Code = treeNodeObject.Code,
                INode = treeNodeObject,
                parent = parentNode
            };
        }
        
        /// <summary>
        /// IsReference makes Json.NET write $id/$ref markers. Because parent and children point at
        /// each other, the graph then serializes as references instead of recursing without end.
        /// </summary>
        [JsonObject(IsReference = true)]
        public
        class WebAccessNode
        {
            public string id;
            public string text;
            public bool leaf;
            public string iconCls;
            public bool expandable;
            public string x_Code;
            public object INode;
            public List<WebAccessNode> children;
            public WebAccessNode parent;
            public string qtip;
            public string qtitle;
        }
        
    }
    public static class TreeNavigationCheck
    {
        public static List<WebAccessNode> GetTree(IEnumerable<INode<INavigationItem>> nodes, string expandedNodes)
        {
            var result = new List<WebAccessNode>();

            foreach (var node in nodes)
            {
                var treeNode = GetNode(node, expandedNodes);

                if (node?.DirectChildCount > 0)
                    treeNode.children = GetTree(node.DirectChildren.Nodes, expandedNodes);

                result.Add(treeNode);
            }

            return result;
        }

        private static WebAccessNode GetNode(INode<INavigationItem> node, string expandedNodes)
        {
            if (node == null)
                return new WebAccessNode
                {
                    id = "-1",
                    text = "Нет доступа",
                    leaf = true,
                    iconCls = "nav_ic_access_no"
                };

            // The cast assumes every non-null node carries a NavigationItem. Any other
            // INavigationItem implementation makes it throw InvalidCastException.
            var treeNodeObject = (NavigationItem) node.Data;

            var color = "";
            Color nameColor;
            // Color may hold a decimal ARGB integer such as "-65536", which is read with FromArgb,
            // or a colour name, which is passed to FromName. A null or empty value leaves
            // nodeTextColor as an empty string.
            if (!string.IsNullOrEmpty(treeNodeObject.Color))
            {
                nameColor = !int.TryParse(treeNodeObject.Color, out var colorInt)
                    ? Color.FromName(treeNodeObject.Color)
                    : Color.FromArgb(colorInt);
                // An ARGB colour is written as "#"-prefixed hex without its alpha byte (0xFFFF0000
                // gives "#ff0000"); a named colour such as Red stays "Red".
                color = nameColor.IsNamedColor ? nameColor.Name : "#" + nameColor.Name.Substring(2);
            }

            // checked is false when Checked is null. Unlike TreeNavigation, there is no parent
            // link or qtip here, so this graph is a plain tree that serializes without reference
            // markers.
            return new WebAccessNode
            {
                id = treeNodeObject.NodeId ?? "",
                text = treeNodeObject.Name.Replace("'", "\"").Replace("\r", " ").Replace("\n", "") ?? "",
                leaf = !node.HasChild,
                iconCls = !string.IsNullOrEmpty(treeNodeObject.Image) ? "ks-icon-" + treeNodeObject.Image.ToLower() : null,
                expandable = node.HasChild,
                x_Code = treeNodeObject.Code,
                @checked = treeNodeObject.Checked ?? false,
                nodeTextColor = color,
                nodeFontStyle = treeNodeObject.NodeFontStyle.ToString(),
                INode = treeNodeObject
            };
        }

        /// <summary>
        /// A separate node shape for checkable trees. It has no parent field, and INode is typed as
        /// NavigationItem instead of object.
        /// </summary>
        public class WebAccessNode
        {
            public string id;
            public string x_Code;
            public string text;
            public bool leaf;
            public string iconCls;
            public string icon;
            public bool expandable;
            public bool @checked;
            public string nodeTextColor;
            public string nodeFontStyle;
            public NavigationItem INode;
            public List<WebAccessNode> children;
        }
    }
}
