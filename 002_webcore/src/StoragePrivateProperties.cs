/*
 * Holds a storage element's property list and converts it to and from the bracketed summary kept
 * in a flat record's Value. GetShortDescription picks a fixed set of properties by type code.
 * ToXml parses such a summary back into an indented properties block.
 */
using System;
using System.Xml.Serialization;
using System.Linq;
using System.Collections.Generic;
using System.Text;

namespace web_core
{
    [System.Serializable]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(IsNullable = false)]
    public class StoragePrivatePropertiesElementCollection
    {
        [System.Xml.Serialization.XmlElement("property")]
        public StoragePrivatePropertyElement[] Properties { get; set; }

        public string GetShortDescription(string typeCode)
        {
            var properties = new List<string>();

            // Only the Redis and File codes have properties to keep. Any other code, including
            // null, gives an empty summary with no brackets.
            switch (typeCode)
            {
                case Storage.TYPE_CODE_REDIS:
                    properties.Add("Server");
                    properties.Add("DefaultFormat");
                    break;
                case Storage.TYPE_CODE_FILE:
                    properties.Add("CacheKeys");
                    properties.Add("DefaultFormat");
                    break;

                default:
                    properties = null;
                    break;
            }

            if (properties == null)
                return string.Empty;

            var sb = new StringBuilder();
            foreach (var propName in properties)
            {
                // Names match ignoring case, but the stored name is what gets written. Properties
                // that are not present are skipped, so finding none still gives "[]".
                var prop = Properties.FirstOrDefault(p => string.Equals(p.Name, propName, StringComparison.InvariantCultureIgnoreCase));
                if (prop != null)
                    sb.Append(string.Format("{0}={1};", prop.Name, prop.Value));
            }

            // A Redis element with Server "host" and DefaultFormat "Json" gives
            // "[Server=host;DefaultFormat=Json;]".
            return string.Format("[{0}]", sb);
        }

        public static string ToXml(string typeCode, string valuableProperties)
        {
            var dict = new Dictionary<string, string>();

            // Memory, WebCache and HttpContext codes, full type names and unknown codes leave the
            // dictionary empty, so no properties block is written.
            switch (typeCode)
            {
                case Storage.TYPE_CODE_WEBCACHE:
                case Storage.TYPE_CODE_MEMORY:
                case Storage.TYPE_CODE_HTTP_CONTEXT:
                    break;

                case Storage.TYPE_CODE_FILE:
                case Storage.TYPE_CODE_REDIS:
                case Storage.TYPE_CODE_REDIS_SE:
                    // Each "name=value" pair is split at its first '=', so the value keeps its own
                    // '=' signs; a repeated name makes Add throw, and a pair without '=' fails on the index.
                    if (!string.IsNullOrEmpty(valuableProperties))
                    {
                        var props = valuableProperties.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (var prop in props)
                        {
                            var eqParts = prop.Split(new char[] { '=' }, 2);
                            dict.Add(eqParts[0], eqParts[1]);
                        }
                    }
                    break;
            }

            // Returning empty instead of an empty block means ToString adds nothing between the
            // policies and the closing add tag.
            if (dict.Keys.Count <= 0)
                return string.Empty;

            var sb = new StringBuilder();
            sb.AppendFormat("{0}<properties>\r\n", new string(' ', 16));
            foreach (var kv in dict)
            {
                // Names and values are written exactly as parsed, with no XML escaping.
                sb.AppendFormat("{0}<property name=\"{1}\" value=\"{2}\"/>\r\n", new string(' ', 20), kv.Key, kv.Value);
            }
            sb.AppendFormat("{0}</properties>\r\n", new string(' ', 16));

            return sb.ToString();
        }
    }

    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(IsNullable = false)]
    public class StoragePrivatePropertyElement
    {
        [System.Xml.Serialization.XmlAttribute("name")]
        public string Name { get; set; }

        [System.Xml.Serialization.XmlAttribute("value")]
        public string Value { get; set; }
    }
}
