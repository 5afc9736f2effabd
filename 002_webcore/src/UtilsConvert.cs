/*
 * Turns data into forms that web responses use: a dictionary into a dynamic ExpandoObject, any
 * object into JSON text through Newtonsoft with three custom converters (optionally wrapped in a
 * ContentResult), self-linked DataTable rows into a nested JavaScript-style tree literal, and
 * base64 text into a Bitmap. The tree is built from rows whose LINK_SELF is null, then recurses
 * into the rows whose LINK_SELF equals a parent's link value.
 */
using System;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Converters;

namespace web_core
{
    public static class UtilsConvert
    {

        public static object DictionaryToObject(Dictionary<string, object> dict)
        {
            IDictionary<string, object> eo = new ExpandoObject();

            foreach (var kvp in dict)
                eo.Add(kvp);

            return eo;
        }

        public static string ConvertJsonNs(object obj)
        {
            return JsonConvert.SerializeObject(obj,
                new ColumnSchemaConverter(),
                new DataRowXConverter(),
                new SerializableDictionaryStringStringSConverter());
        }

        public static ContentResult ContentResultConvertJsonNs(object obj)
        {
            return new ContentResult() { Content = UtilsConvert.ConvertJsonNs(obj) };
        }

        public static string GetJsonTreeFromDataTable(DataTable dt, string expandNodeType, bool collapseCntZeroNode, string idPrefix)
        {
            // Filter expression picks the top-level rows; an empty result yields "[]".
            var root = dt.Select("LINK_SELF is null");  //корневые элементы
            return GetJsonTreeFromDataTableRows(dt, root, dt.Columns, 0, expandNodeType, collapseCntZeroNode, idPrefix).Node;
        }

        public struct TreeNode
        {
            public string Node;
            public int Count;
        }

        public static TreeNode GetJsonTreeFromDataTableRows(DataTable dt, DataRow[] drs, DataColumnCollection dc, int depth,
          string expandNodeType, bool collapseCntZeroNode, string idPrefix)
        {
            string result = "[";
            int cnt = 0;
            foreach (DataRow row in drs)
            {
                // The result is still just "[" only before the first row, so every later object
                // gets a leading comma.
                result += (result.Length == 1 ? "" : ",") + "{";
                //сначала поля
                result = dc.Cast<DataColumn>().Where(column => column.ColumnName != "LINK" && column.ColumnName != "LINK_SELF")
                .Aggregate(result, (current, column) => current + string.Format("\"{0}\":{1},", column.ColumnName, JsonConvert.ToString(row[column.ColumnName].ToString())));

                string key = row["link"].ToString();
                result += string.Format("id: {1}, cls: 'ks-tree-node tree-node{0}'", depth, JsonConvert.ToString(idPrefix + "_node_" + key, '\''));
                // Sums cnt only for rows at this level; a null or missing cnt adds 0, and the
                // children's totals feed only the expanded decision.
                cnt += dc.Contains("cnt") && row["cnt"] != System.DBNull.Value ? (int)row["cnt"] : 0;

                // Single quotes are doubled for the filter syntax, so key a'b becomes 'a''b'.
                var childRows = dt.Select("LINK_SELF = '" + key.Replace("'", "''") + "'");  //добавляем child nodes
                if (childRows.Length > 0)
                {
                    var child = GetJsonTreeFromDataTableRows(dt, childRows, dc, depth + 1, expandNodeType, collapseCntZeroNode, idPrefix);
                    // Example: with "first", only depth 0 can expand; with "all", every level can.
                    // Either way, when collapseCntZeroNode is true and the children's cnt total is
                    // 0, the node stays collapsed.
                    result += ",expanded: " + (((depth == 0 && string.Equals(expandNodeType, "first", StringComparison.InvariantCultureIgnoreCase)) ||
                    string.Equals(expandNodeType, "all", StringComparison.InvariantCultureIgnoreCase)) && (child.Count > 0 || collapseCntZeroNode == false) ? "true" : "false") +
                    ", children: " + child.Node;
                }
                else
                {
                    result += ",leaf: true";
                }

                result += "}";
            }
            result += "]";
            return new TreeNode()
            {
                Node = result,
                Count = cnt
            };
        }

        public static System.Drawing.Bitmap ConvertBase64ToBitmap(string base64)
        {
            // Invalid base64 throws FormatException here.
            Byte[] bytes = Convert.FromBase64String(base64);
            using (var ms = new MemoryStream(bytes))
            {
                // The new Bitmap copies the image, so the result does not depend on the stream
                // that is disposed when the using block ends.
                return new System.Drawing.Bitmap(System.Drawing.Image.FromStream(ms));
            }
        }
    }
}
