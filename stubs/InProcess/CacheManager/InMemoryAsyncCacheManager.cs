// Stand-in for CacheManager.Core's in-process cache handle behind IAsyncCacheManager<TCacheValue> (the
// CacheManager.Core library, which no registry serves). Written from its callers: the session storages put,
// read, test and remove values by key and region; Allabex.Core.Chips.CacheManager.AsyncL1MemoryCache creates
// it for the "InMemory" NoSqlCache setting. Values are kept in this process's memory as they are given
// (references, not copies).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CacheManager.Core
{
    /// <summary>
    /// Кэш в памяти процесса. Значение, к которому не обращались дольше срока хранения (если он задан),
    /// считается удалённым.
    /// </summary>
    /// <typeparam name="TCacheValue">Тип хранимых значений.</typeparam>
    public class InMemoryAsyncCacheManager<TCacheValue> : IAsyncCacheManager<TCacheValue>
    {
        private readonly ConcurrentDictionary<(string Region, string Key), CacheItem> m_items =
            new ConcurrentDictionary<(string Region, string Key), CacheItem>();

        private readonly TimeSpan m_slidingExpiration;

        private volatile bool m_initialized;

        /// <summary>
        /// Кэш без срока хранения: значения живут, пока их не удалят.
        /// </summary>
        public InMemoryAsyncCacheManager()
            : this(TimeSpan.Zero)
        {
        }

        /// <summary>
        /// Кэш со скользящим сроком хранения: каждое чтение продлевает срок значения.
        /// </summary>
        /// <param name="slidingExpiration">Срок хранения; <see cref="TimeSpan.Zero"/> — без срока.</param>
        public InMemoryAsyncCacheManager(TimeSpan slidingExpiration)
        {
            if (slidingExpiration < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(slidingExpiration));
            }

            m_slidingExpiration = slidingExpiration;
        }

        /// <inheritdoc />
        public bool IsInitialized => m_initialized;

        /// <inheritdoc />
        public Task InitializeAsync()
        {
            // Nothing to connect to: the store is this process's memory.
            m_initialized = true;
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task<TCacheValue> GetAsync(string key, string region)
        {
            var item = Find(key, region);
            return Task.FromResult(item != null ? item.Value : default);
        }

        /// <inheritdoc />
        public Task PutAsync(string key, string region, TCacheValue value)
        {
            m_items[MakeKey(key, region)] = new CacheItem(value, Deadline());
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task<bool> ExistsAsync(string key, string region)
        {
            return Task.FromResult(Find(key, region) != null);
        }

        /// <inheritdoc />
        public Task<bool> RemoveAsync(string key, string region)
        {
            var fullKey = MakeKey(key, region);
            // An expired item is dropped too, but it does not count as removed.
            var removed = m_items.TryRemove(fullKey, out var item);
            return Task.FromResult(removed && !item.IsExpired(DateTime.UtcNow));
        }

        private static (string Region, string Key) MakeKey(string key, string region)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            return (region ?? string.Empty, key);
        }

        private DateTime Deadline()
        {
            return m_slidingExpiration == TimeSpan.Zero ? DateTime.MaxValue : DateTime.UtcNow + m_slidingExpiration;
        }

        /// <summary>
        /// The live item under the key, with its deadline moved on; an expired one is dropped.
        /// </summary>
        private CacheItem Find(string key, string region)
        {
            var fullKey = MakeKey(key, region);
            if (!m_items.TryGetValue(fullKey, out var item))
            {
                return null;
            }

            if (item.IsExpired(DateTime.UtcNow))
            {
                // Only this very item is dropped, so a value put meanwhile under the key stays.
                m_items.TryRemove(new KeyValuePair<(string Region, string Key), CacheItem>(fullKey, item));
                return null;
            }

            item.ExpiresAt = Deadline();
            return item;
        }

        private sealed class CacheItem
        {
            private long m_expiresAtTicks;

            public CacheItem(TCacheValue value, DateTime expiresAt)
            {
                Value = value;
                ExpiresAt = expiresAt;
            }

            public TCacheValue Value { get; }

            public DateTime ExpiresAt
            {
                get => new DateTime(Interlocked.Read(ref m_expiresAtTicks), DateTimeKind.Utc);
                set => Interlocked.Exchange(ref m_expiresAtTicks, value.Ticks);
            }

            public bool IsExpired(DateTime now)
            {
                return now >= ExpiresAt;
            }
        }
    }
}
