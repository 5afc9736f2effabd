namespace Allabex.Core.Collections
{
    /// <summary>
    /// Словарь параметров: имя -> значение.
    /// </summary>
    public class SerializableStringDictionary : SerializableDictionary<string, object>
    {
    }
}
