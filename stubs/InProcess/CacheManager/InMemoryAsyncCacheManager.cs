// Stand-in for CacheManager.Core's in-process cache handle behind IAsyncCacheManager<TCacheValue> (the
// CacheManager.Core library, which no registry serves). Its callers: the session storages put,
// read, test and remove values by key and region; Allabex.Core.Chips.CacheManager.AsyncL1MemoryCache creates
// it for the "InMemory" NoSqlCache setting. Values are kept in this process's memory as they are given
// (references, not copies).
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace CacheManager.Core
{
    /// <summary>
    /// Кэш в памяти процесса: значения живут, пока их не удалят.
    /// </summary>
    /// <typeparam name="TCacheValue">Тип хранимых значений.</typeparam>
    public class InMemoryAsyncCacheManager<TCacheValue> : IAsyncCacheManager<TCacheValue>
    {
        private readonly ConcurrentDictionary<(string Region, string Key), TCacheValue> m_items =
            new ConcurrentDictionary<(string Region, string Key), TCacheValue>();

        private volatile bool m_initialized;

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
            m_items.TryGetValue(MakeKey(key, region), out var value);
            return Task.FromResult(value);
        }

        /// <inheritdoc />
        public Task PutAsync(string key, string region, TCacheValue value)
        {
            m_items[MakeKey(key, region)] = value;
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task<bool> ExistsAsync(string key, string region)
        {
            return Task.FromResult(m_items.ContainsKey(MakeKey(key, region)));
        }

        /// <inheritdoc />
        public Task<bool> RemoveAsync(string key, string region)
        {
            return Task.FromResult(m_items.TryRemove(MakeKey(key, region), out _));
        }

        private static (string Region, string Key) MakeKey(string key, string region)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            return (region ?? string.Empty, key);
        }
    }
}
