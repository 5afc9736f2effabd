/*
 * Keeps user sessions in a CacheManager async cache under the "users_core" region, keyed by client
 * id. Every public operation goes through SafeDoFuncAsync or SafeDoActionAsync, which initialize
 * the cache first if needed and turn the client id into a cache key. The synchronous methods block
 * on their async versions, so both paths behave the same.
 */
using CacheManager.Core;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
namespace web_core
{
    public class NoSqlUserSessionStorage : IUserSessionStorage
    {
        private const String REGION = "users_core";

        private readonly IAsyncCacheManager<UserSession> m_asyncCacheManager;
        private readonly ILogger m_logger;
        public NoSqlUserSessionStorage(IAsyncCacheManager<UserSession> asyncCacheManager, ILogger<NoSqlUserSessionStorage> logger)
        {
            this.m_asyncCacheManager = asyncCacheManager;
            this.m_logger = logger;
        }

        /// <summary>
        /// A null client id becomes the empty-string key, so all calls made with a null id read and
        /// write one shared entry.
        /// </summary>
        private string ResolveNoSqlKey(String clientId)
        {
            return clientId != null ? clientId : "";
        }
        /// <summary>
        /// Runs the cache initialization the first time it is needed, then passes the resolved key
        /// to func and returns func's result.
        /// </summary>
        private async Task<TCacheValue> SafeDoFuncAsync<TCacheValue>(string clientId, Func<String, Task<TCacheValue>> func)
        {
            if (!m_asyncCacheManager.IsInitialized)
                await m_asyncCacheManager.InitializeAsync().ConfigureAwait(false);
            return await func(ResolveNoSqlKey(clientId)).ConfigureAwait(false);
        }
        /// <summary>
        /// Works like SafeDoFuncAsync but for operations that return no value.
        /// </summary>
        private async Task SafeDoActionAsync(string clientId, Func<String, Task> action)
        {
            if (!m_asyncCacheManager.IsInitialized)
                await m_asyncCacheManager.InitializeAsync().ConfigureAwait(false);
            await action(ResolveNoSqlKey(clientId)).ConfigureAwait(false);
        }



        /// <summary>
        /// Blocks the calling thread until GetAsync finishes; GetAwaiter().GetResult() rethrows the
        /// original exception instead of wrapping it in an AggregateException.
        /// </summary>
        public UserSession Get(String clientId)
        {
            return GetAsync(clientId).GetAwaiter().GetResult();
        }

        public void PutOrUpdate(String clientId, UserSession user)
        {
            PutOrUpdateAsync(clientId, user).GetAwaiter().GetResult();
        }

        public void Remove(String clientId)
        {
            RemoveAsync(clientId).GetAwaiter().GetResult();
        }

        public async Task<UserSession> GetAsync(String clientId)
        {
            this.m_logger.LogWarning($"Getting user session {clientId}");
            return await SafeDoFuncAsync(clientId, async (noSqlKey) =>
            {
                return await m_asyncCacheManager.GetAsync(noSqlKey, REGION).ConfigureAwait(false);
            }).ConfigureAwait(false);

        }

        public async Task PutOrUpdateAsync(String clientId, UserSession user)
        {
            this.m_logger.LogWarning($"Putting or updating user session {clientId}");
            await SafeDoActionAsync(clientId, async (noSqlKey) =>
            {
                // PutAsync writes the session whether or not the key and region already hold one,
                // which gives the put-or-update behaviour.
                await m_asyncCacheManager.PutAsync(noSqlKey, REGION, user);
            }).ConfigureAwait(false);
        }

        public async Task RemoveAsync(String clientId)
        {
            this.m_logger.LogWarning($"Removing user session {clientId}");
            await SafeDoActionAsync(clientId, async (noSqlKey) =>
            {
                await m_asyncCacheManager.RemoveAsync(noSqlKey, REGION).ConfigureAwait(false);
            });

        }
    }
}
