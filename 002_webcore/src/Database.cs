/*
 * Reads the XML "databases" section as named entries, each naming a server and a database, and
 * turns each entry into a flat WebConfigProcessor.add record and back. BuildAdd packs server and
 * database into one dotted value, and ToString splits that value again to write an indented add
 * element.
 */
using System;
using System.Xml.Serialization;

namespace web_core
{
    [System.Serializable]
    public class DatabaseList
    {
        [System.Xml.Serialization.XmlElement("databases")]
        public Databases Databases { get; set; }
    }

    [System.Serializable]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(IsNullable = false)]
    [ConfigSectionDescription(SectionName = "databases", AddKeyElement = "name")]
    public class Databases : ConfigSectionWithAdds<PredefinedDatabase>
    {

    }

    [System.Serializable]
    public class PredefinedDatabase : ISectionAddableElement
    {
        [System.Xml.Serialization.XmlAttribute("name")]
        public string Name { get; set; }

        [System.Xml.Serialization.XmlAttribute("server")]
        public string Server { get; set; }

        [System.Xml.Serialization.XmlAttribute("database")]
        public string Database { get; set; }

        public WebConfigProcessor.add BuildAdd()
        {
            // Server "db01.corp" with database "Main" gives "db01.corp.Main"; ToString below
            // depends on this dotted form.
            var dedicatedSection = string.Format("{0}.{1}", Server, Database);

            return new WebConfigProcessor.add()
            {
                group = "DatabaseList",
                key = this.Name,
                Key = this.Name,
                label = this.Name,
                value = dedicatedSection,
                Value = dedicatedSection,
            };
        }

        public string ToString(WebConfigProcessor.add add)
        {
            // Splitting at the last dot keeps any dots in the server part, so "db01.corp.Main"
            // yields server "db01.corp" and database "Main". A value with no dot gives -1, and
            // Substring then throws.
            var separatorIdx = add.Value.LastIndexOf('.');
            return string.Format(
                "{3}<add name=\"{0}\" server=\"{1}\" database=\"{2}\"/>",
                add.Key,
                add.Value.Substring(0, separatorIdx),
                add.Value.Substring(separatorIdx + 1),
                new string(' ', 12)
            );
        }
    }
}
