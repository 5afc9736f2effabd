using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Allabex.Core.Configuration.SqlConfig
{
    /// <summary>
    /// Сессионное хранилище клиента в базе SQLite sql-кэша.
    /// </summary>
    public class SqliteSessionStorage : SqlCacheStorage
    {
        protected override DbConnection CreateConnection(string connectionString) => new SqliteConnection(connectionString);
    }
}
