using System.IO;
using System.Xml.Serialization;

namespace Allabex.Core.DomainObjects
{
    /// <summary>
    /// Список функций макроса (XML вида &lt;Functions&gt;&lt;Function Name=".."&gt;&lt;Param Name=".."&gt;&lt;Value&gt;..).
    /// </summary>
    [XmlRoot("Functions")]
    public class Functions
    {
        /// <summary>
        /// Функции в порядке объявления.
        /// </summary>
        [XmlElement("Function")]
        public FunctionsFunction[] Items { get; set; }

        /// <summary>
        /// Читает список функций из текста XML; для пустого текста — null.
        /// </summary>
        public static Functions Deserialize(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml))
            {
                return null;
            }

            using (var reader = new StringReader(xml))
            {
                return (Functions)new XmlSerializer(typeof(Functions)).Deserialize(reader);
            }
        }
    }

    /// <summary>
    /// Функция макроса.
    /// </summary>
    public class FunctionsFunction
    {
        /// <summary>
        /// Имя функции.
        /// </summary>
        [XmlAttribute]
        public string Name { get; set; }

        /// <summary>
        /// Условие выполнения.
        /// </summary>
        [XmlAttribute]
        public string Condition { get; set; }

        /// <summary>
        /// Параметры функции.
        /// </summary>
        [XmlElement("Param")]
        public FunctionsFunctionParam[] Param { get; set; }
    }

    /// <summary>
    /// Параметр функции макроса.
    /// </summary>
    public class FunctionsFunctionParam
    {
        /// <summary>
        /// Имя параметра.
        /// </summary>
        [XmlAttribute]
        public string Name { get; set; }

        /// <summary>
        /// Тип параметра.
        /// </summary>
        [XmlAttribute]
        public string Type { get; set; }

        /// <summary>
        /// Значение.
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Связь.
        /// </summary>
        public string Rel { get; set; }
    }
}
