using System.Collections.Generic;

namespace Allabex.Core.Collections
{
    /// <summary>
    /// Действия над коллекциями.
    /// </summary>
    public static class CollectionUtils
    {
        /// <summary>
        /// Добавляет в <paramref name="target"/> пары из <paramref name="source"/>, ключи которых в нём ещё нет
        /// (порядок ключей сохраняется).
        /// </summary>
        /// <returns><paramref name="target"/>.</returns>
        public static Dictionary<TKey, TValue> AddRange<TKey, TValue>(Dictionary<TKey, TValue> target, Dictionary<TKey, TValue> source)
        {
            foreach (var pair in source)
            {
                target.TryAdd(pair.Key, pair.Value);
            }

            return target;
        }
    }
}
