/*
 * Stores one UserSession per client under the fixed key "users_core" in the shared session_cache
 * table, using the base class's read, write and delete. Each new connection chooses its provider
 * from the DataSourceType parsed out of the SqlCache setting.
 */
using System.Data.Common;
using System.Threading.Tasks;
using Allabex.Core.Data.Client;
using Microsoft.Data.Sqlite;
using Npgsql;
using web_core;

namespace Allabex.Core.Configuration.SqlConfig
{
    /// <summary>
    /// Хранилище пользовательских сессий в базе sql-кэша (SQLite или PostgreSQL по типу SqlCache).
    /// </summary>
    public class SqliteUserSessionStorage : SqlCacheStorage, IUserSessionStorage
    {
        private const string KEY = "users_core";

        /// <summary>
        /// The setting is parsed again for every connection; PostgreSQL gives an Npgsql connection,
        /// and any other type, including MsSql, gives a SQLite connection.
        /// </summary>
        protected override DbConnection CreateConnection(string connectionString) => DataProvider.ExtractValues(CustomSettings.Config.SqlCache).DataSourceType == DataSourceTypes.PostgreSQL ? new NpgsqlConnection(connectionString) : new SqliteConnection(connectionString);

        public UserSession Get(string clientId) => GetAsync(clientId).GetAwaiter().GetResult();

        public void PutOrUpdate(string clientId, UserSession user) => PutOrUpdateAsync(clientId, user).GetAwaiter().GetResult();

        public void Remove(string clientId) => RemoveAsync(clientId).GetAwaiter().GetResult();

        /// <summary>
        /// Null when the session is missing, expired or stored as some other type.
        /// </summary>
        public async Task<UserSession> GetAsync(string clientId) => await ReadAsync(clientId, KEY).ConfigureAwait(false) as UserSession;

        public Task PutOrUpdateAsync(string clientId, UserSession user) => WriteAsync(clientId, KEY, user);

        public Task RemoveAsync(string clientId) => DeleteAsync(clientId, KEY);
    }
}
