/*
 * Converts one storage add element to a flat WebConfigProcessor.add record and back. BuildAdd
 * writes the type code, or the full type name, plus a bracketed property summary into Value. It
 * writes the two policies into Key, each as "#name:text" taken from their ToString forms. ToString
 * parses these parts apart and asks the policy and property classes to write their XML with fixed
 * indentation. Each policy class's ToString and static ToXml are a matching pair, so a change to
 * one format must be mirrored in the other.
 */
using System;
using System.Xml.Serialization;
using System.Text;

namespace web_core
{
    [System.Serializable]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(IsNullable = false)]
    public class StorageChainElement : ISectionAddableElement
    {
        [System.Xml.Serialization.XmlAttribute("name")]
        public string Name { get; set; }

        [System.Xml.Serialization.XmlAttribute("type")]
        public string StorageTypeName { get; set; }

        [System.Xml.Serialization.XmlAttribute("typecode")]
        public string StorageTypeCode { get; set; }

        [System.Xml.Serialization.XmlElement("isolationPolicy")]
        public StorageChainIsolationPolicyElement IsolationPolicyConfig { get; set; }

        [System.Xml.Serialization.XmlElement("removePolicy")]
        public StorageChainRemovePolicyElement RemovePolicyConfig { get; set; }

        [System.Xml.Serialization.XmlElement("properties")]
        public StoragePrivatePropertiesElementCollection PrivatePropertiesConfig { get; set; }

        public WebConfigProcessor.add BuildAdd()
        {
            // An element that names a type but no code gets a code when the type name contains a
            // known storage class name. BuildAdd changes this object in doing so, so a second call
            // sees the code and skips this step.
            if (string.IsNullOrEmpty(StorageTypeCode) && !string.IsNullOrEmpty(StorageTypeName))
            {
                string newStorageTypeCode = string.Empty;
                // Every check runs, so if several names match, the last matching line wins.
                if (StorageTypeName.Contains("WebCacheObjectStorage")) newStorageTypeCode = Storage.TYPE_CODE_WEBCACHE;
                if (StorageTypeName.Contains("MemoryObjectStorage")) newStorageTypeCode = Storage.TYPE_CODE_MEMORY;
                if (StorageTypeName.Contains("FileObjectStorage")) newStorageTypeCode = Storage.TYPE_CODE_FILE;
                if (StorageTypeName.Contains("RedisObjectStorage")) newStorageTypeCode = Storage.TYPE_CODE_REDIS;
                // A type name with no known match stays as it is and is written back whole, as the
                // "type" attribute.
                if (!string.IsNullOrEmpty(newStorageTypeCode))
                {
                    this.StorageTypeCode = newStorageTypeCode;
                    this.StorageTypeName = string.Empty;
                }
            }

            // For example a Redis store with a Server property gives "Redis[Server=x;]"; other
            // codes get no brackets. Without a code the full type name is recorded in its place.
            var dedicatedSection = string.Format("{0}{1}", string.IsNullOrEmpty(StorageTypeCode) ? StorageTypeName : StorageTypeCode, PrivatePropertiesConfig == null ? string.Empty : PrivatePropertiesConfig.GetShortDescription(StorageTypeCode));
            // Example Key: "#isolationPolicy:true;;;;;#removePolicy:30". An element without
            // policies gets an empty Key.
            var sbKey = new StringBuilder();
            if (IsolationPolicyConfig != null) sbKey.AppendFormat("#isolationPolicy:{0}", IsolationPolicyConfig);
            if (RemovePolicyConfig != null) sbKey.AppendFormat("#removePolicy:{0}", RemovePolicyConfig);

            // The label carries the element name. StorageChain.ReplaceContent resolves it to a
            // storage type, and ToString writes it back as name.
            return new WebConfigProcessor.add()
            {
                group = "Storages",
                Key = sbKey.ToString(),
                label = this.Name,
                value = dedicatedSection,
                Value = dedicatedSection  
            };
        }

        /// <summary>
        /// Rebuilds the add element from a record made by BuildAdd; the text before the first '['
        /// is the type code, or a full type name (with its namespace dots), written back as the type.
        /// </summary>
        public string ToString(WebConfigProcessor.add add)
        {
            var addStrings = add.Value.Split(new char[] { '[' }, StringSplitOptions.RemoveEmptyEntries);
            var typeCode = addStrings[0];

            var sb = new StringBuilder(string.Format("{0}<add name=\"{1}\" {3}=\"{2}\">\r\n", new string(' ', 12), add.label, typeCode, typeCode.Contains(".") ? "type" : "typecode"));
            // Key parts are split at '#' and then at ':'. Only the text between the first and
            // second ':' is kept as the value, and unknown part names are ignored.
            var parts = add.Key.Split(new char[] { '#' }, StringSplitOptions.RemoveEmptyEntries);
            foreach(var part in parts)
            {
                var attributeParts = part.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                // A policy with all fields empty, such as "removePolicy:", splits to a single part
                // and gets an empty value.
                var attributeValue = attributeParts.Length > 1 ? attributeParts[1] : string.Empty;
                switch(attributeParts[0])
                {
                    case "removePolicy":
                        sb.Append(StorageChainRemovePolicyElement.ToXml(attributeValue));
                        break;
                    case "isolationPolicy":
                        sb.Append(StorageChainIsolationPolicyElement.ToXml(attributeValue));
                        break;
                }
            }

            string strPropertiesAttributes = string.Empty;
            // Trimming the closing bracket turns "[Server=x;]" into "Server=x;" for the property
            // parser.
            if (addStrings.Length > 1)
                strPropertiesAttributes = addStrings[1].TrimEnd(']');

            sb.Append(StoragePrivatePropertiesElementCollection.ToXml(typeCode, strPropertiesAttributes));

            sb.AppendFormat("{0}</add>", new string(' ', 12));

            return sb.ToString();
        }
    }

    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(IsNullable = false)]
    public class StorageChainRemovePolicyElement
    {
        [System.Xml.Serialization.XmlAttribute("ttl")]
        public string MinutesTTL { get; set; }

        /// <summary>
        /// Pairs with ToXml: it gives the TTL text alone, or empty when unset.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}", MinutesTTL ?? string.Empty);
        }

        public static string ToXml(string policyValue)
        {
            var sb = new StringBuilder();
            // An empty value still writes a removePolicy element, just without the ttl attribute.
            if (!string.IsNullOrEmpty(policyValue)) sb.AppendFormat("ttl=\"{0}\"", policyValue);

            return string.Format("{0}<removePolicy {1} />\r\n", new string(' ', 16), sb);
        }
    }

    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(IsNullable = false)]
    public class StorageChainIsolationPolicyElement
    {
        [System.Xml.Serialization.XmlAttribute("database")]
        public string IsolateDatabase { get; set; }

        [System.Xml.Serialization.XmlAttribute("users")]
        public string IsolateUsers { get; set; }

        [System.Xml.Serialization.XmlAttribute("sessions")]
        public string IsolateSessions { get; set; }

        [System.Xml.Serialization.XmlAttribute("desktops")]
        public string IsolateDesktop { get; set; }

        [System.Xml.Serialization.XmlAttribute("key")]
        public string KeyIsolationLevel { get; set; }

        public override string ToString()
        {
            // Always writes five fields, each followed by ';', so a field is identified by its
            // position, not by name. For example, database "true" and sessions "false" give
            // "true;;false;;;".
            return string.Format("{0};{1};{2};{3};{4};",
                IsolateDatabase ?? string.Empty,
                IsolateUsers ?? string.Empty,
                IsolateSessions ?? string.Empty,
                IsolateDesktop ?? string.Empty,
                KeyIsolationLevel ?? string.Empty);
        }

        public static string ToXml(string policyValue)
        {
            var sb = new StringBuilder();
            // Split keeps empty entries so indexes stay aligned with the positions ToString wrote.
            // "true;;false;;;" yields database="true" and sessions="false", and positions past 4
            // get no attribute.
            string[] attributeParts = policyValue.Split(';');
            for (int i = 0; i < attributeParts.Length; i++)
            {
                string part = attributeParts[i];
                if (string.IsNullOrEmpty(part)) continue;

                string attrName = string.Empty;
                switch (i)
                {
                    case 0:
                        attrName = "database";
                        break;
                    case 1:
                        attrName = "users";
                        break;
                    case 2:
                        attrName = "sessions";
                        break;
                    case 3:
                        attrName = "desktops";
                        break;
                    case 4:
                        attrName = "key";
                        break;
                }

                if (!string.IsNullOrEmpty(attrName)) sb.AppendFormat("{0}=\"{1}\" ", attrName, part);
            }

            return string.Format("{0}<isolationPolicy {1} />\r\n", new string(' ', 16), sb);
        }
    }
}
