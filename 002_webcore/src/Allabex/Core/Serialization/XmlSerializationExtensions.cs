using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Allabex.Core.Serialization
{
    /// <summary>
    /// XML-сериализация объектов в строку и обратно (XmlSerializer).
    /// </summary>
    public static class XmlSerializationExtensions
    {
        /// <summary>
        /// XML объекта без объявления XML и без пространств имён по умолчанию.
        /// </summary>
        public static string XmlSerializeToString<T>(this T value)
        {
            var serializer = new XmlSerializer(typeof(T));
            var namespaces = new XmlSerializerNamespaces();
            namespaces.Add(string.Empty, string.Empty);
            using (var writer = new StringWriter())
            using (var xmlWriter = XmlWriter.Create(writer, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                serializer.Serialize(xmlWriter, value, namespaces);
                xmlWriter.Flush();
                return writer.ToString();
            }
        }

        /// <summary>
        /// Объект из XML, записанного <see cref="XmlSerializeToString{T}"/>.
        /// </summary>
        public static T XmlDeserializeFromString<T>(this string xml)
        {
            var serializer = new XmlSerializer(typeof(T));
            using (var reader = new StringReader(xml))
            {
                return (T)serializer.Deserialize(reader);
            }
        }
    }
}
