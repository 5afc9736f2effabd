using System;
using Allabex.Core.DomainObjects.Caching;
using CacheManager.Core;

namespace Allabex.Core.Chips.CacheManager
{
    /// <summary>
    /// Кэш в памяти процесса.
    /// </summary>
    public class AsyncL1MemoryCache : IAsyncCacheFactory
    {
        public IAsyncCacheManager<T> Create<T>() => new InMemoryAsyncCacheManager<T>();
    }

    /// <summary>
    /// Кэш в памяти с вторым уровнем в Redis; сервер Redis в этой сборке не подключается.
    /// </summary>
    public class AsyncL1L2RedisCache : IAsyncCacheFactory
    {
        private readonly string m_connection;

        public AsyncL1L2RedisCache(string connection)
        {
            m_connection = connection;
        }

        public IAsyncCacheManager<T> Create<T>() => throw new NotSupportedException("Redis cache is not available: " + m_connection);
    }

    /// <summary>
    /// Кэш в памяти с вторым уровнем в Tarantool; сервер Tarantool в этой сборке не подключается.
    /// </summary>
    public class AsyncL1L2TarantoolCache : IAsyncCacheFactory
    {
        private readonly string m_connection;

        public AsyncL1L2TarantoolCache(string connection)
        {
            m_connection = connection;
        }

        public IAsyncCacheManager<T> Create<T>() => throw new NotSupportedException("Tarantool cache is not available: " + m_connection);
    }

    /// <summary>
    /// Кэш не задан.
    /// </summary>
    public class AsyncNullCache : IAsyncCacheFactory
    {
        public IAsyncCacheManager<T> Create<T>() => throw new NotSupportedException("NoSqlCache is not set.");
    }

    public class L1MemoryCache : ICacheFactory
    {
    }

    public class L1L2RedisCache : ICacheFactory
    {
        public L1L2RedisCache(string connection)
        {
        }
    }

    public class L1L2TarantoolCache : ICacheFactory
    {
        public L1L2TarantoolCache(string connection)
        {
        }
    }

    public class NullCache : ICacheFactory
    {
    }
}
