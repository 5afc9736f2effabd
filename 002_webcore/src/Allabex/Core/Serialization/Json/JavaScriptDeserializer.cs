using Newtonsoft.Json;

namespace Allabex.Core.Serialization.Json
{
    /// <summary>
    /// Чтение объектов из JSON, присланного клиентом (JavaScript).
    /// </summary>
    public static class JavaScriptDeserializer
    {
        /// <summary>
        /// Объект типа <typeparamref name="T"/> из JSON; для пустого текста — значение по умолчанию.
        /// </summary>
        public static T DeserializeFromJson<T>(string json)
        {
            return string.IsNullOrWhiteSpace(json) ? default : JsonConvert.DeserializeObject<T>(json);
        }
    }
}
