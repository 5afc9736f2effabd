using System.Collections.Generic;
using Newtonsoft.Json;

namespace Allabex.Core.Serialization.Json
{
    /// <summary>
    /// Настройки сериализации JSON по умолчанию с конвертерами платформы.
    /// </summary>
    public static class JsonInitializer
    {
        private static readonly List<JsonConverter> m_converters = new List<JsonConverter>();

        /// <summary>
        /// Устанавливает настройки JsonConvert по умолчанию с зарегистрированными конвертерами.
        /// </summary>
        public static void RegisterConverters()
        {
            JsonConvert.DefaultSettings = () => new JsonSerializerSettings { Converters = new List<JsonConverter>(m_converters) };
        }

        /// <summary>
        /// Добавляет конвертеры к настройкам по умолчанию.
        /// </summary>
        public static void RegisterConverters(params JsonConverter[] converters)
        {
            m_converters.AddRange(converters);
            RegisterConverters();
        }
    }
}
