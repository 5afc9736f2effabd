using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.DomainObjects;
using Allabex.Meta.DomainObjects;
using Allabex.Meta.Service.ListCache.Models;
using Allabex.Meta.Service.ListCache.Primitives;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace web_core
{
    /// <summary>
    /// Кэш списка клиента, как его присылает клиент: ключ кэша (таблица, объект и столбцы берутся из реестра
    /// кэшей базы кэша, а не из запроса).
    /// </summary>
    public class SqlCache
    {
        private ILogger m_logger;

        public SqlCache()
        {
        }

        public SqlCache(ListCacheObject cache)
        {
            Id = cache.CacheId;
            ObjectCode = cache.ObjectCode;
            IdColumn = cache.IdColumn;
            LinkColumn = cache.LinkColumn;
            ModifiedTime = cache.Created;
        }

        /// <summary>
        /// Ключ кэша.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Код объекта списка.
        /// </summary>
        public string ObjectCode { get; set; }

        /// <summary>
        /// Столбец, однозначно определяющий строку.
        /// </summary>
        public string IdColumn { get; set; }

        /// <summary>
        /// Столбец ссылки строки.
        /// </summary>
        public string LinkColumn { get; set; }

        /// <summary>
        /// Время построения кэша.
        /// </summary>
        public DateTime ModifiedTime { get; set; }

        /// <summary>
        /// Последний загруженный результат списка (на сервере, клиенту не передаётся).
        /// </summary>
        [JsonIgnore]
        public DocumentListOutcome Outcome { get; set; }

        public void SetLogger(ILogger logger)
        {
            m_logger = logger;
        }

        /// <summary>
        /// Свойства кэша клиента из реестра: filenamedb (схема базы кэша), cachetable, idcolumn, linkcolumn, objcode.
        /// </summary>
        /// <exception cref="Allabex.Core.Exceptions.SoftException">Кэша нет или он устарел.</exception>
        public async Task<IDictionary<string, string>> GetPropertiesAsync(CommandArguments args, DbConnection connection, UserSession user, string clientId, ILogger logger)
        {
            var cache = await new ListCacheModel().GetRequiredAsync(args, Id, clientId);
            Describe(cache);
            logger?.LogTrace("Кэш списка {CacheId}: {Table}", Id, cache.CacheTable);
            return new Dictionary<string, string>
            {
                { "filenamedb", cache.CacheSchema },
                { "cachetable", cache.CacheTable },
                { "idcolumn", cache.IdColumn },
                { "linkcolumn", cache.LinkColumn },
                { "objcode", cache.ObjectCode }
            };
        }

        /// <summary>
        /// Заполняет <paramref name="outcome"/> строками таблицы кэша (без "__id" и "checked" — в схеме они есть)
        /// и описанием её столбцов.
        /// </summary>
        public async Task GetSchemaTableFromDBAsync(DocumentListOutcome outcome, CommandArguments args, DbConnection connection, SqlCache cache, UserSession user, string clientId)
        {
            var model = new ListCacheModel();
            var listCache = await model.GetRequiredAsync(args, cache.Id, clientId);
            var (rows, _) = await model.ReadAsync(args, listCache, 0, 0, null, null, null);
            rows.DataSet?.Tables.Remove(rows);
            outcome.Data = new DataSet();
            outcome.Data.Tables.Add(rows);
            outcome.ObjectCode = listCache.ObjectCode;
            outcome.Rid = listCache.CacheId;
            outcome.Schema = rows.Columns.Cast<DataColumn>()
                .Select(column => new ColumnSchema(column.ColumnName, column.Ordinal, column.MaxLength, 0, 0, 0, column.DataType, column.DataType.Name))
                .ToList();
            cache.Outcome = outcome;
        }

        /// <summary>
        /// Объект и столбцы кэша — из реестра кэшей.
        /// </summary>
        private void Describe(ListCacheObject cache)
        {
            ObjectCode = cache.ObjectCode;
            IdColumn = cache.IdColumn;
            LinkColumn = cache.LinkColumn;
        }

        /// <summary>
        /// Отмеченные строки кэша по порядку: при <paramref name="onlyIdColumn"/> — только столбец ключа.
        /// </summary>
        public async Task<DataTable> GetCheckedLinksAsync(UserSession user, string clientId, bool onlyIdColumn, CancellationToken cancellationToken = default)
        {
            var args = SqlCacheManager.GetCommandArguments(user, this);
            var model = new ListCacheModel();
            var listCache = await model.GetRequiredAsync(args, Id, clientId, cancellationToken);
            Describe(listCache);
            var table = await model.GetCheckedAsync(args, listCache, onlyIdColumn, cancellationToken);
            m_logger?.LogTrace("Кэш списка {CacheId}: отмечено строк {Count}", Id, table.Rows.Count);
            return table;
        }

        /// <summary>
        /// Значения отмеченных строк: [ключ строки, значение столбца <paramref name="closeCode"/> (null — столбца ссылки)].
        /// </summary>
        public async Task<List<string[]>> GetCheckedValuesAsync(UserSession user, string clientId, string objCode, string closeCode, CancellationToken cancellationToken = default)
        {
            var args = SqlCacheManager.GetCommandArguments(user, this);
            var model = new ListCacheModel();
            var listCache = await model.GetRequiredAsync(args, Id, clientId, cancellationToken);
            var table = await model.GetCheckedAsync(args, listCache, false, cancellationToken);
            var linkColumn = !string.IsNullOrEmpty(closeCode) && table.Columns.Contains(closeCode) ? closeCode : listCache.LinkColumn;
            return table.Rows.Cast<DataRow>()
                .Select(row => new[] { Convert.ToString(row[listCache.IdColumn]), Convert.ToString(row[linkColumn]) })
                .ToList();
        }
    }
}
