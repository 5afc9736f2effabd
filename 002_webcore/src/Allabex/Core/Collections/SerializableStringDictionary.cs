/*
 * Implements IDictionary<string, object> by forwarding its members to an inner
 * SerializableDictionary<string>, which can be read or swapped through the Dictionary property.
 * Keys use the default ordinal, case-sensitive string comparison, so "@nLink" and "@NLINK" are
 * separate entries.
 */
using System.Collections;
using System.Collections.Generic;

namespace Allabex.Core.Collections
{
    /// <summary>
    /// Именованные параметры (имя → значение), например параметры объекта списка или процедуры:
    /// "@nLink" → 5. В JSON — объект с этими свойствами.
    /// </summary>
    public class SerializableStringDictionary : IDictionary<string, object>
    {
        private SerializableDictionary<string> m_dictionary = new SerializableDictionary<string>();

        /// <summary>
        /// Сам словарь параметров; null заменяется пустым.
        /// </summary>
        public SerializableDictionary<string> Dictionary
        {
            get => m_dictionary;
            // Assigning null installs a fresh empty dictionary, so the forwarding members never
            // reach a null field; Keys or Values collections obtained before a swap still belong
            // to the old dictionary.
            set => m_dictionary = value ?? new SerializableDictionary<string>();
        }

        public object this[string key]
        {
            // Unlike SettingsCollection, reading a missing key throws KeyNotFoundException; the
            // setter adds the key or overwrites its value.
            get => m_dictionary[key];
            set => m_dictionary[key] = value;
        }

        public ICollection<string> Keys => m_dictionary.Keys;

        public ICollection<object> Values => m_dictionary.Values;

        public int Count => m_dictionary.Count;

        public bool IsReadOnly => false;

        public void Add(string key, object value)
        {
            // Throws ArgumentException when the key already exists; the indexer setter overwrites
            // instead.
            m_dictionary.Add(key, value);
        }

        public bool ContainsKey(string key)
        {
            return m_dictionary.ContainsKey(key);
        }

        public bool Remove(string key)
        {
            return m_dictionary.Remove(key);
        }

        public bool TryGetValue(string key, out object value)
        {
            return m_dictionary.TryGetValue(key, out value);
        }

        public void Add(KeyValuePair<string, object> item)
        {
            m_dictionary.Add(item.Key, item.Value);
        }

        public void Clear()
        {
            m_dictionary.Clear();
        }

        public bool Contains(KeyValuePair<string, object> item)
        {
            // Matches only when both the key and the value are equal, with values compared by
            // default object equality.
            return ((ICollection<KeyValuePair<string, object>>)m_dictionary).Contains(item);
        }

        public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex)
        {
            ((ICollection<KeyValuePair<string, object>>)m_dictionary).CopyTo(array, arrayIndex);
        }

        public bool Remove(KeyValuePair<string, object> item)
        {
            // Removes the entry only if the stored value also equals item.Value; otherwise returns
            // false and leaves it in place.
            return ((ICollection<KeyValuePair<string, object>>)m_dictionary).Remove(item);
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            return m_dictionary.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
