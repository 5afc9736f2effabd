/*
 * Turns the NoSqlCache setting text into a cache type and a connection string. Parse trims the
 * value, splits it at the first '=' into a name, compared case-insensitively, and a connection
 * part, then maps the name to a NoSqlCacheType.
 */
using System;

namespace Allabex.Core.Chips.CacheManager
{
    /// <summary>
    /// Тип nosql-кэша из настройки NoSqlCache.
    /// </summary>
    public enum NoSqlCacheType
    {
        None,
        InMemory,
        SingleRedis,
        Tarantool,
        Unknown
    }

    /// <summary>
    /// Разобранная настройка NoSqlCache: "InMemory", "Redis=&lt;подключение&gt;", "Tarantool=&lt;подключение&gt;".
    /// </summary>
    public class NoSqlCacheConfiguration
    {
        public NoSqlCacheType CacheType { get; private set; }

        public string Connection { get; private set; }

        public static NoSqlCacheConfiguration Parse(string value)
        {
            var text = value?.Trim();
            // Null, empty, whitespace-only or "none" in any letter case all give None with a null
            // Connection.
            if (string.IsNullOrEmpty(text) || text.Equals("none", StringComparison.OrdinalIgnoreCase))
            {
                return new NoSqlCacheConfiguration { CacheType = NoSqlCacheType.None };
            }

            var index = text.IndexOf('=');
            var name = index < 0 ? text : text.Substring(0, index).Trim();
            var connection = index < 0 ? null : text.Substring(index + 1).Trim();
            var type = name.ToLowerInvariant() switch
            {
                "inmemory" or "memory" => NoSqlCacheType.InMemory,
                "redis" or "singleredis" => NoSqlCacheType.SingleRedis,
                "tarantool" => NoSqlCacheType.Tarantool,
                _ => NoSqlCacheType.Unknown
            };
            // For Unknown the whole trimmed text is kept as Connection, so "Foo=bar" gives Unknown
            // with Connection "Foo=bar", while "redis = abc" gives SingleRedis with Connection
            // "abc" and "InMemory" with no '=' gives a null Connection.
            return new NoSqlCacheConfiguration { CacheType = type, Connection = type == NoSqlCacheType.Unknown ? text : connection };
        }
    }
}
