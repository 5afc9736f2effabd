using System.Text.Json.Serialization;

namespace Allabex.Core.Licensing
{
    /// <summary>
    /// Ответ службы лицензирования.
    /// </summary>
    public class LicenseAnswer
    {
        /// <summary>
        /// Вызов разрешён.
        /// </summary>
        [JsonPropertyName("licensed")]
        public bool Licensed { get; set; }

        /// <summary>
        /// Пояснение службы (причина отказа).
        /// </summary>
        [JsonPropertyName("message")]
        public string Message { get; set; }
    }
}
