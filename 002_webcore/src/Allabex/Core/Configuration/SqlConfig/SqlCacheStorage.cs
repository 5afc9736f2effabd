/*
 * Keeps client objects in the session_cache table, one row per client id and key, with the expiry
 * held as Unix seconds. Each operation opens its own connection from the subclass's
 * CreateConnection; the first command an instance runs also creates the table. Values are stored
 * as JSON carrying type names, reads skip rows whose expiry has passed, and DeleteExpiredAsync
 * removes such rows. Synchronous members block on the async ones.
 */
using System;
using System.Data.Common;
using System.Threading.Tasks;
using Allabex.Core.Data.Client;
using Newtonsoft.Json;
using web_core.Models;

namespace Allabex.Core.Configuration.SqlConfig
{
    /// <summary>
    /// Хранилище объектов клиента в таблице session_cache базы sql-кэша (настройка SqlCache).
    /// Объект хранится в JSON с типами и живёт <see cref="Lifetime"/> после последней записи.
    /// </summary>
    public abstract class SqlCacheStorage : ISessionStorage
    {
        /// <summary>
        /// Every write sets expires_at to now plus 1800 seconds; reads do not extend it. A row
        /// written at second 1000 expires at 2800: a read at 2799 returns it, one at 2800 does not.
        /// </summary>
        public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(30);

        /// <summary>
        /// TypeNameHandling.All writes type names into the JSON, so DeserializeObject with no
        /// target type rebuilds the stored runtime type and the later "as T" casts can succeed.
        /// </summary>
        private static readonly JsonSerializerSettings m_serializerSettings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.All };

        private readonly string m_connectionString;
        /// <summary>
        /// Per instance, set once the CREATE TABLE IF NOT EXISTS has run so later commands skip it.
        /// </summary>
        private volatile bool m_tableCreated;

        protected SqlCacheStorage()
        {
            // Reads the SqlCache setting, so CustomSettings must be created before any storage is
            // constructed; otherwise Config is null and this throws.
            m_connectionString = DataProvider.ExtractValues(CustomSettings.Config.SqlCache).ConnectionString;
        }

        protected abstract DbConnection CreateConnection(string connectionString);

        /// <summary>
        /// Returns a command on an open connection; each caller disposes both the command and
        /// command.Connection.
        /// </summary>
        private async Task<DbCommand> CreateCommandAsync(string sql, params (string Name, object Value)[] parameters)
        {
            var connection = CreateConnection(m_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            if (!m_tableCreated)
            {
                using var create = connection.CreateCommand();
                create.CommandText = "CREATE TABLE IF NOT EXISTS session_cache (client_id VARCHAR(200) NOT NULL, cache_key VARCHAR(400) NOT NULL, value TEXT, expires_at BIGINT NOT NULL, PRIMARY KEY (client_id, cache_key))";
                await create.ExecuteNonQueryAsync().ConfigureAwait(false);
                m_tableCreated = true;
            }

            var command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (var (name, value) in parameters)
            {
                var parameter = command.CreateParameter();
                parameter.ParameterName = name;
                // A null value becomes DBNull.Value so the provider sends SQL NULL.
                parameter.Value = value ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }

            return command;
        }

        private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        protected async Task<object> ReadAsync(string clientId, string key)
        {
            // A null clientId is stored and looked up as "" because client_id is NOT NULL. The
            // expires_at > @now filter hides expired rows that have not been purged yet.
            using var command = await CreateCommandAsync("SELECT value FROM session_cache WHERE client_id = @client AND cache_key = @key AND expires_at > @now", ("client", clientId ?? ""), ("key", key), ("now", Now)).ConfigureAwait(false);
            using var connection = command.Connection;
            // No row gives null from ExecuteScalarAsync, and a DBNull value fails the string cast,
            // so both cases return null.
            var value = await command.ExecuteScalarAsync().ConfigureAwait(false) as string;
            return value == null ? null : JsonConvert.DeserializeObject(value, m_serializerSettings);
        }

        protected async Task WriteAsync(string clientId, string key, object value)
        {
            // Upserts on the (client_id, cache_key) primary key, replacing both the value and the
            // expiry, so rewriting a key restarts its lifetime.
            using var command = await CreateCommandAsync("INSERT INTO session_cache (client_id, cache_key, value, expires_at) VALUES (@client, @key, @value, @expires) ON CONFLICT (client_id, cache_key) DO UPDATE SET value = excluded.value, expires_at = excluded.expires_at",
                ("client", clientId ?? ""), ("key", key), ("value", JsonConvert.SerializeObject(value, m_serializerSettings)), ("expires", Now + (long)Lifetime.TotalSeconds)).ConfigureAwait(false);
            using var connection = command.Connection;
            await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        protected async Task<bool> DeleteAsync(string clientId, string key)
        {
            using var command = await CreateCommandAsync("DELETE FROM session_cache WHERE client_id = @client AND cache_key = @key", ("client", clientId ?? ""), ("key", key)).ConfigureAwait(false);
            using var connection = command.Connection;
            // True only when a row matched, which includes an expired row not yet purged.
            return await command.ExecuteNonQueryAsync().ConfigureAwait(false) > 0;
        }

        public object Get(string clientId, string key) => GetAsync(clientId, key).GetAwaiter().GetResult();

        public T Get<T>(string clientId, string key) where T : class => Get(clientId, key) as T;

        public void Put(string clientId, string key, object obj) => PutAsync(clientId, key, obj).GetAwaiter().GetResult();

        /// <summary>
        /// Reads and deserializes the whole value; a key written with a null object is stored as
        /// the JSON text null, so it reports false.
        /// </summary>
        public bool ContainsKey(string clientId, string key) => Get(clientId, key) != null;

        public bool Remove(string clientId, string key) => RemoveAsync(clientId, key).GetAwaiter().GetResult();

        public Task<object> GetAsync(string clientId, string key) => ReadAsync(clientId, key);

        /// <summary>
        /// Yields null when the stored object is not a T.
        /// </summary>
        public async Task<T> GetAsync<T>(string clientId, string key) where T : class => await ReadAsync(clientId, key).ConfigureAwait(false) as T;

        public Task PutAsync(string clientId, string key, object obj) => WriteAsync(clientId, key, obj);

        public async Task<bool> ContainsKeyAsync(string clientId, string key) => await ReadAsync(clientId, key).ConfigureAwait(false) != null;

        public Task<bool> RemoveAsync(string clientId, string key) => DeleteAsync(clientId, key);

        /// <summary>
        /// Удаляет записи, срок которых истёк.
        /// </summary>
        public async Task<int> DeleteExpiredAsync()
        {
            // The <= test is the complement of the > test used for reads, so a row is either
            // readable or purgeable, never both.
            using var command = await CreateCommandAsync("DELETE FROM session_cache WHERE expires_at <= @now", ("now", Now)).ConfigureAwait(false);
            using var connection = command.Connection;
            return await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }
    }
}
