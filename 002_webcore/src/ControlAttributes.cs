/*
 * Turns a control's attribute XML into Attr objects holding Ctrl, Lbl and Form property lists, and
 * flattens the Form list into a comma-separated name=value string. GetControlAttributes normalises
 * the text before XmlSerializer reads it, and GetJSStringFormAttributes builds its string from
 * that result.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Allabex.Core.Logging;

namespace web_core
{
    public class ControlAttributes
    {
        public static Attr GetControlAttributes(string xmlString)
        {
            // Empty input yields null, not an empty Attr.
            if (Utils.IsStringEmpty(xmlString))
            {
                return null;
            }
            var sb = new StringBuilder(xmlString);
            if (!sb.ToString().StartsWith("<?xml", StringComparison.OrdinalIgnoreCase))
            {
                // A declaration with windows-1251 encoding is prepended when the text has none.
                sb.Insert(0, $"<?xml version=\"1.0\" encoding=\"windows-1251\"?>{Environment.NewLine}");
            }

            // Lowercase tags are renamed to the capitalised element names the serializer expects.
            // Only these exact bare tags are rewritten, so a tag that carries attributes keeps its
            // lowercase name.
            sb.Replace("<attr>", "<Attr>").Replace("</attr>", "</Attr>");
            sb.Replace("<ctrl>", "<Ctrl>").Replace("</ctrl>", "</Ctrl>");
            sb.Replace("<lbl>", "<Lbl>").Replace("</lbl>", "</Lbl>");
            sb.Replace("<form>", "<Form>").Replace("</form>", "</Form>");

            try
            {
                using (TextReader reader = new StringReader(sb.ToString()))
                using (XmlReader xmlReader = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    var serializer = new XmlSerializer(typeof(Attr));
                    var attr = (Attr)serializer.Deserialize(xmlReader);
                    // Ctrl is always non-null afterwards and ends with an "unused" entry, so its
                    // Count is at least 1.
                    attr.Ctrl = attr.Ctrl ?? new AttrProperties();
                    attr.Ctrl.Add("unused", "unused");
                    return attr;
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and rethrown as a plain Exception carrying the message,
                // without the original as its inner exception.
                var details = $"{ex.Message}::[{(ex.InnerException == null ? "" : ex.InnerException.Message)}]";
                string message =
                    $"Attribute: Ошибка десериализации XML строки : {xmlString} [{details}]";
                Loggers.Main.Error(message, ex);
                throw new Exception(message);
            }
        }

        public static string GetJSStringFormAttributes(string xmlString)
        {
            try
            {
                Attr attributes = GetControlAttributes(xmlString);

                if (attributes?.Form == null) return "";
                if (attributes.Form.Count == 0) return "";

                string result = "";
                foreach (var prop in attributes.Form.Props)
                {
                    string propValue = prop.Value;
                    string propName = prop.name;
                    if (Utils.IsStringEmpty(propValue))
                    {
                        continue;
                    }

                    if (Utils.IsStringEmpty(propName))
                    {
                        continue;
                    }

                    // Entries with an empty name or value are skipped: width=10, an empty title
                    // and height=5 give "width=10,height=5".
                    result += $"{propName}={propValue},";
                }
                return result.TrimEnd(',');
            }
            catch (Exception ex)
            {
                string message =
                    $"GetJSStringFormAttributes: Ошибка десериализации XML строки : {xmlString} [{ex.Message}]";

                Loggers.Main.Error(message, ex);
                throw new Exception(message);
            }
        }
    }

    [Serializable]
    public class Attr
    {
        [XmlElement(ElementName = "Ctrl")] public AttrProperties Ctrl;

        [XmlElement(ElementName = "Lbl")] public AttrProperties Lbl;

        [XmlElement(ElementName = "Form")] public AttrProperties Form;
    }

    [Serializable]
    public class AttrProperties
    {
        [XmlElement(ElementName = "prop")] public AttrProperty[] Props = new AttrProperty[0];

        /// <summary>
        /// Returns the value of the first entry whose name matches case-insensitively, or null when
        /// none does.
        /// </summary>
        public string this[string propertyName] => Props?.Where(property => property == null || string.Equals(propertyName, property.name, StringComparison.InvariantCultureIgnoreCase)).Select(property => property?.Value).FirstOrDefault();

        public int Count => Props?.Length ?? 0;

        public void Add(string name, string value)
        {
            var item = new AttrProperty { name = name, Value = value };
            // Add copies the entries into a new array one element longer. Count reads Props, so
            // Props is replaced only after the copy.
            var clone = new AttrProperty[Count + 1];
            for (int i = 0; i < Count; i++) clone[i] = Props[i];
            clone[Count] = item;
            Props = clone;
        }
    }

    [Serializable]
    public class AttrProperty
    {
        [XmlAttribute] public string name;

        [XmlText] public string Value;
    }
}
