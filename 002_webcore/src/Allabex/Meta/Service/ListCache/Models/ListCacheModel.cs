/*
 * Keeps per-client copies of list rows in a PostgreSQL cache database and serves paging, filtering
 * and check marks from them. CreateAsync builds an unlogged table named after the cache key and
 * adds a row to list_cache.registry, both in one transaction. GetAsync matches key, client and
 * expiry and pushes the expiry forward in the same statement; CreateAsync, DropAsync and
 * GetRequiredAsync go through it. ReadAsync, SetCheckedAsync, GetCheckedAsync and GetColumnsAsync
 * work on an already resolved ListCacheObject and do not consult the registry, so callers obtain
 * one through GetAsync or GetRequiredAsync first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Configuration;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.Exceptions;
using Allabex.Meta.Service.ListCache.Primitives;
using Npgsql;

namespace Allabex.Meta.Service.ListCache.Models
{
    /// <summary>
    /// Модель кэша списков, общая для приложения. Кэш списка — таблица list_cache."lc_&lt;ключ&gt;" базы
    /// кэша (настройка SqlCache) со строками списка, порядком строк "__id" и отметкой "checked";
    /// list_cache.registry хранит ключ, клиента, объект и столбцы кэша. Кэш живёт <see cref="Lifetime"/>
    /// после последнего обращения.
    /// </summary>
    public class ListCacheModel
    {
        /// <summary>
        /// Схема базы кэша с таблицами кэшей.
        /// </summary>
        public const string CacheSchema = "list_cache";

        /// <summary>
        /// Столбец порядка строк кэша.
        /// </summary>
        public const string OrderColumn = "__id";

        /// <summary>
        /// Столбец отметки строки (1 — отмечена).
        /// </summary>
        public const string CheckedColumn = "checked";

        /// <summary>
        /// Время жизни кэша после последнего обращения.
        /// </summary>
        public static readonly TimeSpan Lifetime = TimeSpan.FromHours(4);

        /// <summary>
        /// Rows per multi-row INSERT. Each row takes one parameter per data column plus two, so
        /// with 10 data columns a full batch binds 6000 parameters.
        /// </summary>
        private const int InsertBatchRows = 500;

        /// <summary>
        /// Параметры подключения к базе кэша из настройки SqlCache или null, если она не задана.
        /// </summary>
        public static ConnectionSettings GetCacheConnectionSettings()
        {
            // ExtractValues supplies the connection string and source type from the SqlCache
            // setting. When it returns null, no settings are built.
            var values = DataProvider.ExtractValues(CustomSettings.Config?.SqlCache);
            if (values == null)
            {
                return null;
            }

            var builder = new NpgsqlConnectionStringBuilder(values.ConnectionString);
            // The port is appended only when it differs from the Npgsql default: Host=db;Port=5433
            // gives Server db:5433, while port 5432 gives just db.
            return new ConnectionSettings
            {
                DataSourceType = values.DataSourceType,
                Server = builder.Port == NpgsqlConnection.DefaultPort ? builder.Host : builder.Host + ":" + builder.Port,
                DataBase = builder.Database,
                UserName = builder.Username,
                Password = builder.Password
            };
        }

        /// <summary>
        /// Создаёт кэш списка из строк <paramref name="rows"/> (порядок строк сохраняется) и отмечает строки
        /// с ключами <paramref name="checkedIds"/>. Прежний кэш с тем же ключом (того же клиента) заменяется.
        /// </summary>
        /// <param name="cacheId">Ключ кэша; null — новый.</param>
        public async Task<ListCacheObject> CreateAsync(CommandArguments cacheArgs, string clientId, string objCode, string idColumn, string linkColumn,
            DataTable rows, ICollection<string> checkedIds, string cacheId, CancellationToken cancellationToken = default)
        {
            // The key column is required because check marks and row replacement match rows by its
            // value.
            if (!rows.Columns.Contains(idColumn))
            {
                throw new SoftException($"В строках списка {objCode} нет столбца ключа {idColumn}.");
            }

            // A key that is unknown, expired or owned by another client is discarded, and a new
            // GUID is used instead. A valid key is reused, and GetAsync extends its expiry.
            if (cacheId != null && (await GetAsync(cacheArgs, cacheId, clientId, cancellationToken)) == null)
            {
                cacheId = null;
            }

            // LinkColumn falls back to the key column when linkColumn is null or absent from the
            // rows. A null becomes an empty name, so Contains never receives null.
            var cache = new ListCacheObject
            {
                CacheId = cacheId ?? Guid.NewGuid().ToString("N"),
                ClientId = clientId,
                ObjectCode = objCode,
                CacheSchema = CacheSchema,
                IdColumn = idColumn,
                LinkColumn = rows.Columns.Contains(linkColumn ?? string.Empty) ? linkColumn : idColumn,
                Created = DateTime.Now,
                ExpiresAt = DateTime.Now + Lifetime
            };
            // The N format gives 32 hex digits without hyphens, so every table name is lc_ plus 32
            // characters. That is 35 in all, well within PostgreSQL's 63-byte identifier limit.
            cache.CacheTable = "lc_" + cache.CacheId;

            // __id and checked are excluded because the table defines them itself. Any values the
            // source rows hold in those columns are discarded.
            var columns = rows.Columns.Cast<DataColumn>().Where(column => column.ColumnName != OrderColumn && column.ColumnName != CheckedColumn).ToList();
            var definition = string.Join(", ", columns.Select(column => Quote(column.ColumnName) + " " + SqlType(column.DataType)));
            var table = TableName(cache);

            await using (var connection = await DataProvider.GetOpenConnectionAsync(cacheArgs, cancellationToken))
            await using (var transaction = await connection.BeginTransactionAsync(cancellationToken))
            {
                // Dropping first lets a reused key replace its old table. DDL in PostgreSQL is
                // transactional, so if any later step throws, disposing the uncommitted
                // transaction restores the old table and registry row.
                await ExecuteAsync(cacheArgs, connection, transaction, $"DROP TABLE IF EXISTS {table}", cancellationToken);
                // UNLOGGED skips the write-ahead log, and PostgreSQL empties such tables after a
                // crash. When the rows have no other columns, the comma before __id is left out.
                await ExecuteAsync(cacheArgs, connection, transaction,
                    $"CREATE UNLOGGED TABLE {table} ({definition}{(definition.Length > 0 ? ", " : "")}{Quote(OrderColumn)} bigint PRIMARY KEY, {Quote(CheckedColumn)} integer NOT NULL DEFAULT 0)",
                    cancellationToken);

                // Check marks match on the ordinal string form of the key, so an int id 42 matches
                // "42". A null checkedIds checks nothing.
                var checkedSet = new HashSet<string>(checkedIds ?? Array.Empty<string>());
                var idIndex = rows.Columns.IndexOf(idColumn);
                var names = string.Join(", ", columns.Select(column => Quote(column.ColumnName)).Append(Quote(OrderColumn)).Append(Quote(CheckedColumn)));
                // For 1200 rows this sends three INSERTs covering rows 0–499, 500–999 and
                // 1000–1199. An empty table inserts nothing but still registers the cache.
                for (var start = 0; start < rows.Rows.Count; start += InsertBatchRows)
                {
                    var values = new List<object>();
                    var tuples = new List<string>();
                    // Placeholder numbers restart at $1 in each batch because values is rebuilt
                    // per batch.
                    for (var i = start; i < Math.Min(start + InsertBatchRows, rows.Rows.Count); i++)
                    {
                        var row = rows.Rows[i];
                        var placeholders = new List<string>();
                        foreach (var column in columns)
                        {
                            values.Add(row[column]);
                            placeholders.Add("$" + values.Count);
                        }

                        // __id is the 1-based position in the whole DataTable, not within the
                        // batch, so ordering by it restores the original row order.
                        values.Add((long)i + 1);
                        placeholders.Add("$" + values.Count);
                        values.Add(checkedSet.Contains(Convert.ToString(row[idIndex])) ? 1 : 0);
                        placeholders.Add("$" + values.Count);
                        tuples.Add("(" + string.Join(", ", placeholders) + ")");
                    }

                    await ExecuteAsync(cacheArgs, connection, transaction, $"INSERT INTO {table} ({names}) VALUES {string.Join(", ", tuples)}", cancellationToken, values.ToArray());
                }

                // On conflict the upsert keeps client_id, since a key is reused only after
                // GetAsync matched the same client. A null client is stored as an empty string,
                // the same value GetAsync compares against.
                await ExecuteAsync(cacheArgs, connection, transaction,
                    "INSERT INTO list_cache.registry (cache_id, client_id, obj_code, cache_table, id_column, link_column, created, expires_at) VALUES ($1, $2, $3, $4, $5, $6, $7, $8) " +
                    "ON CONFLICT (cache_id) DO UPDATE SET obj_code = EXCLUDED.obj_code, cache_table = EXCLUDED.cache_table, id_column = EXCLUDED.id_column, " +
                    "link_column = EXCLUDED.link_column, created = EXCLUDED.created, expires_at = EXCLUDED.expires_at",
                    cancellationToken, cache.CacheId, clientId ?? string.Empty, objCode, cache.CacheTable, cache.IdColumn, cache.LinkColumn, cache.Created, cache.ExpiresAt);
                // Until commit, other connections can see neither the new table nor its registry
                // row.
                await transaction.CommitAsync(cancellationToken);
            }

            return cache;
        }

        /// <summary>
        /// Кэш клиента по ключу (срок жизни продлевается) или null, если его нет, он чужой или истёк.
        /// </summary>
        public async Task<ListCacheObject> GetAsync(CommandArguments cacheArgs, string cacheId, string clientId, CancellationToken cancellationToken = default)
        {
            // Null or blank keys return null without querying the database.
            if (string.IsNullOrWhiteSpace(cacheId))
            {
                return null;
            }

            // A single UPDATE ... RETURNING checks key, client and expiry and moves the expiry to
            // now plus Lifetime, so every returned cache has just been renewed. Zero rows means
            // the cache is missing, belongs to another client or has expired.
            var table = await DataProvider.GetDataTableAsync(Query(cacheArgs, cacheId, clientId ?? string.Empty, DateTime.Now + Lifetime), CommandType.Text,
                "UPDATE list_cache.registry SET expires_at = $3 WHERE cache_id = $1 AND client_id = $2 AND expires_at > now() " +
                "RETURNING cache_id, client_id, obj_code, cache_table, id_column, link_column, created, expires_at",
                cancellationToken);
            if (table.Rows.Count == 0)
            {
                return null;
            }

            var row = table.Rows[0];
            return new ListCacheObject
            {
                CacheId = (string)row["cache_id"],
                ClientId = (string)row["client_id"],
                ObjectCode = row["obj_code"] as string,
                CacheSchema = CacheSchema,
                CacheTable = (string)row["cache_table"],
                IdColumn = (string)row["id_column"],
                LinkColumn = (string)row["link_column"],
                Created = (DateTime)row["created"],
                ExpiresAt = (DateTime)row["expires_at"]
            };
        }

        /// <summary>
        /// Кэш клиента по ключу; если его нет — <see cref="SoftException"/>.
        /// </summary>
        public async Task<ListCacheObject> GetRequiredAsync(CommandArguments cacheArgs, string cacheId, string clientId, CancellationToken cancellationToken = default)
        {
            // Same lookup as GetAsync, but a null result becomes a user-facing error asking to
            // reopen the list.
            return await GetAsync(cacheArgs, cacheId, clientId, cancellationToken)
                   ?? throw new SoftException($"Кэш списка {cacheId} не найден или устарел; откройте список заново.");
        }

        /// <summary>
        /// Строки кэша по порядку (с "__id" и "checked"), начиная с <paramref name="start"/>;
        /// <paramref name="limit"/> 0 — все. <paramref name="where"/> — условие на строки t (с параметрами
        /// <paramref name="values"/>, $1...), <paramref name="orderBy"/> — порядок (по умолчанию "__id").
        /// </summary>
        /// <returns>Строки и число строк, удовлетворяющих условию.</returns>
        public async Task<(DataTable Rows, long Count)> ReadAsync(CommandArguments cacheArgs, ListCacheObject cache, long start, int limit, string where,
            IList<object> values, string orderBy, CancellationToken cancellationToken = default)
        {
            // Caller values take $1..$n, so where must number its parameters from $1, and OFFSET
            // and LIMIT are appended after them. For example, t."amount" > $1 with [100], start 50
            // and limit 25 yields OFFSET $2 LIMIT $3 with parameters [100, 50, 25].
            var parameters = new List<object>(values ?? Array.Empty<object>());
            var condition = string.IsNullOrWhiteSpace(where) ? string.Empty : " WHERE " + where;
            // __id always closes the ORDER BY, so rows that tie under orderBy keep list order and
            // pages split deterministically.
            var sql = new StringBuilder($"SELECT t.* FROM {TableName(cache)} t{condition} ORDER BY {(string.IsNullOrWhiteSpace(orderBy) ? "" : orderBy + ", ")}t.{Quote(OrderColumn)}");
            // A negative start is clamped to 0. A limit of 0 or less omits LIMIT and reads to the
            // end.
            parameters.Add(Math.Max(start, 0));
            sql.Append(" OFFSET $").Append(parameters.Count);
            if (limit > 0)
            {
                parameters.Add(limit);
                sql.Append(" LIMIT $").Append(parameters.Count);
            }

            var rows = await DataProvider.GetDataTableAsync(Query(cacheArgs, parameters.ToArray()), CommandType.Text, sql.ToString(), cancellationToken);
            rows.TableName = cache.ObjectCode ?? "Table";
            // The count binds only the caller values because it has no OFFSET or LIMIT. It
            // therefore gives the total number of matching rows, not the page size.
            var count = await DataProvider.ExecuteScalarAsync(Query(cacheArgs, (values ?? Array.Empty<object>()).ToArray()), CommandType.Text,
                $"SELECT count(*) FROM {TableName(cache)} t{condition}", cancellationToken);
            return (rows, Convert.ToInt64(count));
        }

        /// <summary>
        /// Столбцы таблицы кэша (имя → тип сервера), кроме "__id".
        /// </summary>
        public async Task<Dictionary<string, string>> GetColumnsAsync(CommandArguments cacheArgs, ListCacheObject cache, CancellationToken cancellationToken = default)
        {
            // Reads column names and PostgreSQL type names such as integer or text from
            // information_schema, in table order. The checked column is kept.
            var table = await DataProvider.GetDataTableAsync(Query(cacheArgs, cache.CacheSchema ?? CacheSchema, cache.CacheTable), CommandType.Text,
                "SELECT column_name, data_type FROM information_schema.columns WHERE table_schema = $1 AND table_name = $2 ORDER BY ordinal_position",
                cancellationToken);
            // Keys ignore case, so two quoted columns whose names differ only in case make
            // ToDictionary throw.
            return table.Rows.Cast<DataRow>()
                .Where(row => (string)row["column_name"] != OrderColumn)
                .ToDictionary(row => (string)row["column_name"], row => (string)row["data_type"], StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Отметка строк: <paramref name="ids"/> null — всех строк, иначе строк с этими ключами.
        /// </summary>
        /// <returns>Число изменённых строк.</returns>
        public Task<int> SetCheckedAsync(CommandArguments cacheArgs, ListCacheObject cache, ICollection<string> ids, bool isChecked, CancellationToken cancellationToken = default)
        {
            // Both sides are compared as text, so string keys match any key column type. An empty
            // ids collection matches nothing and returns 0, unlike null, which updates every row.
            var sql = $"UPDATE {TableName(cache)} SET {Quote(CheckedColumn)} = $1" + (ids == null ? string.Empty : $" WHERE {Quote(cache.IdColumn)}::text = ANY ($2::text[])");
            var values = ids == null ? new object[] { isChecked ? 1 : 0 } : new object[] { isChecked ? 1 : 0, ids.ToArray() };
            return DataProvider.ExecuteNonQueryAsync(Query(cacheArgs, values), CommandType.Text, sql, cancellationToken);
        }

        /// <summary>
        /// Отмеченные строки кэша по порядку: только столбец ключа или все столбцы.
        /// </summary>
        public async Task<DataTable> GetCheckedAsync(CommandArguments cacheArgs, ListCacheObject cache, bool onlyIdColumn, CancellationToken cancellationToken = default)
        {
            // Rows come back in __id order, which is the order they had when the cache was
            // created.
            var columns = onlyIdColumn ? "t." + Quote(cache.IdColumn) : "t.*";
            var table = await DataProvider.GetDataTableAsync(Query(cacheArgs), CommandType.Text,
                $"SELECT {columns} FROM {TableName(cache)} t WHERE t.{Quote(CheckedColumn)} = 1 ORDER BY t.{Quote(OrderColumn)}", cancellationToken);
            table.TableName = cache.ObjectCode ?? "Table";
            return table;
        }

        /// <summary>
        /// Заменяет строки кэша новыми (отметки строк с теми же ключами сохраняются).
        /// </summary>
        /// <returns>Ключи строк, которых больше нет.</returns>
        public async Task<List<string>> ReplaceRowsAsync(CommandArguments cacheArgs, ListCacheObject cache, DataTable rows, CancellationToken cancellationToken = default)
        {
            // Old keys are read as PostgreSQL text, and their check flags are collected before
            // CreateAsync drops the table.
            var old = await DataProvider.GetDataTableAsync(Query(cacheArgs), CommandType.Text,
                $"SELECT {Quote(cache.IdColumn)}::text AS id, {Quote(CheckedColumn)} AS checked FROM {TableName(cache)}", cancellationToken);
            var oldIds = old.Rows.Cast<DataRow>().Select(row => row["id"] as string).ToList();
            var checkedIds = old.Rows.Cast<DataRow>().Where(row => Convert.ToInt32(row["checked"]) == 1).Select(row => row["id"] as string).ToList();
            // Rebuilds the table under the same key and passes the old checked keys, so rows
            // present both before and after stay checked. The ListCacheObject passed in is not
            // updated with the new expiry.
            await CreateAsync(cacheArgs, cache.ClientId, cache.ObjectCode, cache.IdColumn, cache.LinkColumn, rows, checkedIds, cache.CacheId, cancellationToken);
            var idIndex = rows.Columns.IndexOf(cache.IdColumn);
            var newIds = new HashSet<string>(rows.Rows.Cast<DataRow>().Select(row => Convert.ToString(row[idIndex])));
            // Returns old keys that are absent from the new rows: old 1, 2, 3 and new 2, 3, 4 give
            // ["1"].
            return oldIds.Where(id => !newIds.Contains(id)).ToList();
        }

        /// <summary>
        /// Удаляет кэш клиента.
        /// </summary>
        public async Task<bool> DropAsync(CommandArguments cacheArgs, string cacheId, string clientId, CancellationToken cancellationToken = default)
        {
            // The lookup restricts dropping to the owning client. False means nothing matched the
            // key, client and expiry.
            var cache = await GetAsync(cacheArgs, cacheId, clientId, cancellationToken);
            if (cache == null)
            {
                return false;
            }

            await DropTablesAsync(cacheArgs, new[] { cache.CacheId }, cancellationToken);
            return true;
        }

        /// <summary>
        /// Удаляет истёкшие кэши.
        /// </summary>
        /// <returns>Число удалённых кэшей.</returns>
        public async Task<int> RemoveExpiredAsync(CommandArguments cacheArgs, CancellationToken cancellationToken = default)
        {
            // Expiry is judged by the database clock. Each expired key is dropped in turn, and the
            // returned count is the number found.
            var table = await DataProvider.GetDataTableAsync(Query(cacheArgs), CommandType.Text,
                "SELECT cache_id FROM list_cache.registry WHERE expires_at <= now()", cancellationToken);
            var ids = table.Rows.Cast<DataRow>().Select(row => (string)row["cache_id"]).ToArray();
            await DropTablesAsync(cacheArgs, ids, cancellationToken);
            return ids.Length;
        }

        /// <summary>
        /// Имя таблицы кэша для текста запроса.
        /// </summary>
        public static string TableName(ListCacheObject cache)
        {
            // A null schema falls back to list_cache, which DropTablesAsync relies on when it
            // names tables from bare keys.
            return Quote(cache.CacheSchema ?? CacheSchema) + "." + Quote(cache.CacheTable);
        }

        /// <summary>
        /// Имя столбца в кавычках для текста запроса.
        /// </summary>
        public static string Quote(string name)
        {
            // Embedded quotes are doubled, so a"b becomes "a""b". Quoting also preserves letter
            // case, which PostgreSQL would otherwise fold to lower case.
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        private async Task DropTablesAsync(CommandArguments cacheArgs, string[] cacheIds, CancellationToken cancellationToken)
        {
            // Each cache gets its own connection and transaction, so a failure stops the loop but
            // caches already dropped stay dropped. The table name is rebuilt as lc_ plus the key,
            // matching CreateAsync, rather than read from cache_table.
            foreach (var cacheId in cacheIds)
            {
                await using (var connection = await DataProvider.GetOpenConnectionAsync(cacheArgs, cancellationToken))
                await using (var transaction = await connection.BeginTransactionAsync(cancellationToken))
                {
                    await ExecuteAsync(cacheArgs, connection, transaction,
                        $"DROP TABLE IF EXISTS {TableName(new ListCacheObject { CacheTable = "lc_" + cacheId })}", cancellationToken);
                    await ExecuteAsync(cacheArgs, connection, transaction, "DELETE FROM list_cache.registry WHERE cache_id = $1", cancellationToken, cacheId);
                    await transaction.CommitAsync(cancellationToken);
                }
            }
        }

        /// <summary>
        /// Values are listed in the order of the $n placeholders in the SQL they are run with.
        /// </summary>
        private static CommandArguments Query(CommandArguments args, params object[] values)
        {
            return AdapterSql.With(args, values);
        }

        private static async Task ExecuteAsync(CommandArguments args, DbConnection connection, DbTransaction transaction, string sql,
            CancellationToken cancellationToken, params object[] values)
        {
            // The command is created on the given connection and transaction, so it runs inside
            // the caller's transaction.
            await using (var command = DataProvider.ResolveDataAccess(args).CreateCommand(connection, transaction, CommandType.Text, sql, values))
            {
                await command.ExecuteNonQueryAsync(cancellationToken);
            }
        }

        /// <summary>
        /// Maps a DataTable column type to the PostgreSQL type used in CREATE TABLE. String, char,
        /// TimeSpan and any other unlisted type become text.
        /// </summary>
        private static string SqlType(Type type)
        {
            if (type == typeof(int)) return "integer";
            if (type == typeof(long)) return "bigint";
            if (type == typeof(short) || type == typeof(byte)) return "smallint";
            if (type == typeof(decimal)) return "numeric";
            if (type == typeof(double)) return "double precision";
            if (type == typeof(float)) return "real";
            if (type == typeof(bool)) return "boolean";
            if (type == typeof(DateTime)) return "timestamp";
            if (type == typeof(DateOnly)) return "date";
            if (type == typeof(TimeOnly)) return "time";
            if (type == typeof(Guid)) return "uuid";
            if (type == typeof(byte[])) return "bytea";
            return "text";
        }
    }
}
