/*
 * Session storage backed by an async cache manager that keeps every entry in the "session" region
 * under a key built from the client id and the entry key. Each async operation goes through a
 * helper that initialises the cache manager if it is not yet initialised and then runs the cache
 * call with the combined key. The synchronous members block on their async counterparts, and the
 * typed getters cast the stored object.
 */
using System;
using System.Threading.Tasks;
using CacheManager.Core;
using Allabex.Session;

namespace web_core.Models
{
    public sealed class NoSqlSessionStorage : ISessionStorage
    {
        /// <summary>
        ///     Используемый регион для хранения пользовательских сессий
        /// </summary>
        private const string REGION = "session";

        private readonly IAsyncCacheManager<object> m_asyncCacheManager;

        public NoSqlSessionStorage(IAsyncCacheManager<object> asyncCacheManager)
        {
            m_asyncCacheManager = asyncCacheManager;
        }

        private string ResolveNoSqlKey(string clientId, string key)
        {
            // For example, client "c1" and key "user" give "c1:user", so equal keys of different
            // clients map to different cache entries.
            return $"{clientId}:{key}";
        }
        
        private async Task<TCacheValue> SafeDoFuncAsync<TCacheValue>(string clientId, string key, Func<string, Task<TCacheValue>> func)
        {
            // Initialisation is checked on each call, so the storage can be constructed before the
            // cache manager is ready.
            if (!m_asyncCacheManager.IsInitialized)
                await m_asyncCacheManager.InitializeAsync().ConfigureAwait(false);
            return await func(ResolveNoSqlKey(clientId, key)).ConfigureAwait(false);
        }
        
        private async Task SafeDoActionAsync(string clientId, string key, Func<string, Task> action)
        {
            if (!m_asyncCacheManager.IsInitialized)
                await m_asyncCacheManager.InitializeAsync().ConfigureAwait(false);
            await action(ResolveNoSqlKey(clientId, key)).ConfigureAwait(false);
        }
        #region Синхронный интерфейс

        public object Get(string clientId, string key)
        {
            // Blocks the calling thread until the async read completes; GetAwaiter().GetResult()
            // rethrows the original exception rather than an AggregateException.
            return GetAsync(clientId, key).GetAwaiter().GetResult();
        }

        public T Get<T>(string clientId, string key) where T : class
        {
            // Direct cast: a stored object of another type throws InvalidCastException, while a
            // null result stays null.
            return (T) Get(clientId, key);
        }

        public void Put(string clientId, string key, object obj)
        {
            PutAsync(clientId, key, obj).GetAwaiter().GetResult();
        }

        public bool ContainsKey(string clientId, string key)
        {
            return ContainsKeyAsync(clientId, key).GetAwaiter().GetResult();
        }

        public bool Remove(string clientId, string key)
        {
            return RemoveAsync(clientId, key).GetAwaiter().GetResult();
        }

        #endregion

        #region Асинхронный интерфейс

        public async Task<object> GetAsync(string clientId, string key)
        {
            return await SafeDoFuncAsync(clientId,key, async (noSqlKey) => await m_asyncCacheManager.GetAsync(noSqlKey, REGION).ConfigureAwait(false)).ConfigureAwait(false);
        }

        public async Task<T> GetAsync<T>(string clientId, string key) where T : class
        {
            return (T) await GetAsync(clientId, key);
        }

        public async Task PutAsync(string clientId, string key, object obj)
        {
            // Null values are skipped, so putting null neither stores anything nor removes an
            // existing entry.
            if (obj != null)
            {
                await SafeDoActionAsync(clientId, key,  async (noSqlKey) => await m_asyncCacheManager.PutAsync(noSqlKey, REGION, obj)).ConfigureAwait(false);
            }
               
        }

        public async Task<bool> ContainsKeyAsync(string clientId, string key)
        { 
            return await SafeDoFuncAsync(clientId, key, async (noSqlKey) => await m_asyncCacheManager.ExistsAsync(noSqlKey, REGION)).ConfigureAwait(false);
        }

        public async Task<bool> RemoveAsync(string clientId, string key)
        {
            return await SafeDoFuncAsync(clientId, key,  async (noSqlKey) => await  m_asyncCacheManager.RemoveAsync(noSqlKey, REGION)).ConfigureAwait(false);
        }

        #endregion
    }
}
