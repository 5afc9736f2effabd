namespace Newtonsoft.Json.Converters
{
    using System;
    using Allabex.Core.Collections;

    /// <summary>
    /// Конвертер объекта SerializableDictionaryString для библиотеки Newtonsoft.JSON
    /// </summary>
    public class SerializableDictionaryStringStringSConverter : JsonConverter
    {
        /// <summary>
        /// Сериализует в JSON.
        /// </summary>
        /// <param name="writer">Writes JSON</param>
        /// <param name="value">Serializable value</param>
        /// <param name="serializer">Operating serializer</param>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Writes the dictionary as two parallel arrays. For example, {a:1, b:2} becomes
            // {"keys":["a","b"], "values":["1","2"]}.
            var dict = value as SerializableDictionary<string, string>;
            var strKeys = string.Empty;
            var strValues = string.Empty;
            // Keys and values are appended in the same pass, so position i in both arrays always
            // belongs to the same entry.
            foreach (var key in dict.Keys)
            {
                // Each text is written as an escaped JSON string; a null value gives "".
                strKeys += JsonConvert.ToString(key) + ",";
                strValues += JsonConvert.ToString(dict[key]) + ",";
            }
            // Trim removes the trailing comma. An empty dictionary gives {"keys":[], "values":[]}.
            // The text is written raw, exactly as built.
            writer.WriteRawValue(string.Format("{{\"keys\":[{0}], \"values\":[{1}]}}", strKeys.Trim(','), strValues.Trim(',')));
        }

        /// <summary>
        /// Десериализует с JSON в объект SerializableDictionaryString. Не работает.
        /// </summary>
        /// <param name="reader">Reads JSON.</param>
        /// <param name="objectType">The type of object being read.</param>
        /// <param name="existingValue">The existing value of object being read.</param>
        /// <param name="serializer">Operating serializer</param>
        /// <returns>Instance of object represented by JSON.</returns>
        /// <exception cref="System.NotSupportedException">Not supported.</exception>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Only writing is supported; reading this format back always throws.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Определяет, можно ли использовать этот JsonConverter для типа value.
        /// </summary>
        /// <param name="valueType">Type of the value.</param>
        /// <returns><c>true</c> if this instance can convert; otherwise, <c>false</c>.</returns>
        public override bool CanConvert(Type valueType)
        {
            return valueType == typeof(SerializableDictionary<string, string>);
        }
    }
}
