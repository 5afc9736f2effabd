/*
 * Binds a "chain" section of add elements and writes stored records back into the matching chain
 * block of configuration text. Name and Type read the chain's first element name and its first
 * element name that has a known chain type. ReplaceContent groups the records in FoundOldAdds by
 * the type resolved from their label. For each type it finds the "<Type>" block and the section
 * tags inside it, then replaces the text between them with freshly built add elements.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace web_core
{
    [System.Serializable]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(IsNullable = false)]
    [ConfigSectionDescription(SectionName = "chain", AddKeyElement = "name")]
    public class StorageChain : ConfigSectionWithAdds<StorageChainElement>
    {
        /// <summary>
        /// Gives the first element's name, or empty when there are no elements;
        /// StoragesList.FindChain matches records on this value.
        /// </summary>
        public string Name
        {
            get
            {
                if (Add == null)
                    return string.Empty;

                foreach (var item in Add)
                {
                    return item.Name;
                }
                return string.Empty;
            }
        }

        public string Type
        {
            get
            {
                if (Add == null)
                    return string.Empty;

                foreach (var item in Add)
                {
                    var type = ResolveChainTypeByElementName(item.Name);
                    if (!string.IsNullOrEmpty(type))
                        return type;
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Names with and without the "Memory" suffix map to the same type. Unknown names give an
        /// empty string, which Type skips and ReplaceContent treats as one more group.
        /// </summary>
        private string ResolveChainTypeByElementName(string name)
        {
            switch(name)
            {
                case "ViewCacheMemory":
                case "ViewCache":
                    return "ViewCache";

                case "SessionStorageMemory":
                case "SessionStorage":
                    return "SessionStorage";

                case "UserNameStorageMemory":
                case "UserNameStorage":
                    return "UserNameStorage";

                case "OutcomeStorageMemory":
                case "OutcomeStorage":
                    return "OutcomeStorage";

                default:
                    return string.Empty;
            }
        }

        private int GetStorageStartIdx(string strWebConfig, string storageType)
        {
            return strWebConfig.IndexOf(string.Format("<{0}>", storageType), StringComparison.InvariantCultureIgnoreCase);
        }

        private int GetStorageEndIdx(string strWebConfig, string storageType)
        {
            return strWebConfig.IndexOf(string.Format("</{0}>", storageType), GetStorageStartIdx(strWebConfig, storageType), StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// The search for the section's open tag starts at the storage's own open tag, so a chain
        /// in an earlier storage block is not picked.
        /// </summary>
        private int GetStartIdx(string strWebConfig, string storageType)
        {
            return strWebConfig.IndexOf(string.Format("<{0}>", Description.SectionName), GetStorageStartIdx(strWebConfig, storageType), StringComparison.InvariantCultureIgnoreCase);
        }
        private int GetEndIdx(string strWebConfig, string storageType)
        {
            var ret = strWebConfig.IndexOf(string.Format("</{0}>", Description.SectionName), GetStartIdx(strWebConfig, storageType), StringComparison.InvariantCultureIgnoreCase);

            // An end tag past the storage's own closing tag belongs to a later block. In that case
            // -1 is returned, and the Substring in ReplaceContent then throws.
            if (ret > GetStorageEndIdx(strWebConfig, storageType))
                return -1;

            return ret;
        }

        public override string ReplaceContent(string strWebConfig)
        {
            if(!FoundOldAdds.Any())
            {
                return strWebConfig;
            }

            var storageTypes = new List<string>();

            foreach (var item in FoundOldAdds)
            {
                // Each distinct type is handled once, in the order its first record appears.
                var typeName = ResolveChainTypeByElementName(item.label);
                if (!storageTypes.Contains(typeName))
                    storageTypes.Add(typeName);
            }

            var ret = string.Copy(strWebConfig);
            foreach(var storageType in storageTypes)
            {
                var typeAdds = FoundOldAdds.FindAll(a => string.Equals(ResolveChainTypeByElementName(a.label), storageType));

                // If a tag is missing, an index search or Substring throws, and the empty catch
                // leaves ret unchanged for this type. The remaining types are still rewritten.
                try
                {
                    var sb = new StringBuilder();

                    foreach (var add in typeAdds)
                    {
                        sb.AppendFormat("{0}\r\n", new StorageChainElement().ToString(add));
                    }

                    // Keeps the text up to and including the open tag: the section name length
                    // plus 2 for '<' and '>', e.g. 7 for "<chain>". It then inserts a line break,
                    // the built elements one per line and 8 spaces, and resumes at the close tag,
                    // dropping the old contents.
                    ret = string.Format(
                        "{0}\r\n{1}{2}{3}",
                        ret.Substring(0, GetStartIdx(ret, storageType) + Description.SectionName.Length + 2),
                        sb,
                        new string(' ', 8),
                        ret.Substring(GetEndIdx(ret, storageType))
                    );
                }
                catch
                {

                }
            }

            return ret;
        }
    }
}
