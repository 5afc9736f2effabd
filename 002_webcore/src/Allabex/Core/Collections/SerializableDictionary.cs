using System.Collections.Generic;

namespace Allabex.Core.Collections
{
    /// <summary>
    /// Словарь, который сериализуется в JSON как объект (ключ → значение).
    /// </summary>
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
        public SerializableDictionary()
        {
        }

        public SerializableDictionary(IDictionary<TKey, TValue> dictionary)
            : base(dictionary)
        {
        }
    }
}
