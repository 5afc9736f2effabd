using System.Globalization;
using System.IO;
using Newtonsoft.Json;

namespace Allabex.Core.Serialization.Json
{
    /// <summary>
    /// Сериализация объектов платформы в JSON с настройками Newtonsoft по умолчанию, без
    /// конвертеров приложения из JsonConvert.DefaultSettings: даты пишутся в ISO 8601, так что
    /// текст читают и другие сериализаторы (System.Text.Json).
    /// </summary>
    public static class InternalSerializer
    {
        /// <summary>
        /// Текст JSON объекта.
        /// </summary>
        public static string JsonSerialize(object value)
        {
            using (var writer = new StringWriter(CultureInfo.InvariantCulture))
            {
                JsonSerializer.Create().Serialize(writer, value);
                return writer.ToString();
            }
        }
    }
}
