using System.Collections.Concurrent;

namespace Allabex.Core.Collections
{
    /// <summary>
    /// Потокобезопасное множество.
    /// </summary>
    public class ConcurrentHashSet<T>
    {
        private readonly ConcurrentDictionary<T, byte> m_items = new ConcurrentDictionary<T, byte>();

        /// <summary>
        /// Добавляет элемент; false, если он уже есть.
        /// </summary>
        public bool Add(T item) => m_items.TryAdd(item, 0);

        /// <summary>
        /// Удаляет элемент; false, если его не было.
        /// </summary>
        public bool Remove(T item) => m_items.TryRemove(item, out _);

        /// <summary>
        /// Есть ли элемент в множестве.
        /// </summary>
        public bool Contains(T item) => m_items.ContainsKey(item);
    }
}
