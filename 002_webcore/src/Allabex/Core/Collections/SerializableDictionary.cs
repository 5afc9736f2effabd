using System.Collections.Generic;

namespace Allabex.Core.Collections
{
    /// <summary>
    /// Словарь, который сериализуется вместе с объектами платформы.
    /// </summary>
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
    }
}
