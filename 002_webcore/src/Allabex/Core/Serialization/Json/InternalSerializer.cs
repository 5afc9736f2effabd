using Newtonsoft.Json;

namespace Allabex.Core.Serialization.Json
{
    /// <summary>
    /// Сериализация объектов платформы в JSON с настройками по умолчанию.
    /// </summary>
    public static class InternalSerializer
    {
        /// <summary>
        /// Текст JSON объекта.
        /// </summary>
        public static string JsonSerialize(object value)
        {
            return JsonConvert.SerializeObject(value);
        }
    }
}
