using System.Globalization;
using System.IO;
using Newtonsoft.Json;

namespace Allabex.Core.Serialization.Json
{
    /// <summary>
    /// JSON-сериализация объектов платформы для файлов и обмена (выгрузка рабочих столов и т. п.).
    /// Настройки свои, без конвертеров приложения из JsonConvert.DefaultSettings: даты пишутся в
    /// ISO 8601, так что текст читают и другие сериализаторы (System.Text.Json).
    /// </summary>
    public static class InternalSerializer
    {
        private static readonly JsonSerializerSettings m_settings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            Converters = { new JsonDataSetConverter() }
        };

        /// <summary>
        /// JSON объекта.
        /// </summary>
        public static string JsonSerialize(object value)
        {
            using (var writer = new StringWriter(CultureInfo.InvariantCulture))
            {
                JsonSerializer.Create(m_settings).Serialize(writer, value);
                return writer.ToString();
            }
        }

        /// <summary>
        /// Объект из JSON, записанного <see cref="JsonSerialize"/>.
        /// </summary>
        public static T JsonDeserialize<T>(string json)
        {
            using (var reader = new StringReader(json))
            {
                return (T)JsonSerializer.Create(m_settings).Deserialize(reader, typeof(T));
            }
        }
    }
}
