using Newtonsoft.Json;

namespace Allabex.Core.Serialization.Json
{
    /// <summary>
    /// JSON-сериализация объектов платформы для файлов и обмена (выгрузка рабочих столов и т. п.).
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
            return JsonConvert.SerializeObject(value, m_settings);
        }

        /// <summary>
        /// Объект из JSON, записанного <see cref="JsonSerialize"/>.
        /// </summary>
        public static T JsonDeserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json, m_settings);
        }
    }
}
