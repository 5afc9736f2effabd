using System.Data.Common;
using Allabex.Core.Configuration.SqlConfig;
using Npgsql;

namespace Allabex.Core.Chips.DataProviders.Npgsql
{
    /// <summary>
    /// Сессионное хранилище клиента в базе PostgreSQL sql-кэша.
    /// </summary>
    public class PostgresSessionStorage : SqlCacheStorage
    {
        protected override DbConnection CreateConnection(string connectionString) => new NpgsqlConnection(connectionString);
    }
}
