using System.Collections.Generic;

namespace Allabex.Core.Collections
{
    /// <summary>
    /// Словарь значений произвольного типа по ключу (параметры объекта и процедур: "@nLink" → 5).
    /// </summary>
    public class SerializableDictionary<TKey> : Dictionary<TKey, object>
    {
        public SerializableDictionary()
        {
        }

        public SerializableDictionary(IDictionary<TKey, object> dictionary)
            : base(dictionary)
        {
        }
    }
}
