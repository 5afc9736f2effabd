using System;

namespace Allabex.Meta.Service.ListCache.Primitives
{
    /// <summary>
    /// Кэш списка: его таблица в схеме кэша, клиент, объект и столбцы ключа и ссылки строки.
    /// </summary>
    public class ListCacheObject
    {
        /// <summary>
        /// Ключ кэша.
        /// </summary>
        public string CacheId { get; set; }

        /// <summary>
        /// Клиент, которому принадлежит кэш.
        /// </summary>
        public string ClientId { get; set; }

        /// <summary>
        /// Код объекта списка.
        /// </summary>
        public string ObjectCode { get; set; }

        /// <summary>
        /// Схема базы кэша, в которой лежит таблица.
        /// </summary>
        public string CacheSchema { get; set; }

        /// <summary>
        /// Таблица строк списка.
        /// </summary>
        public string CacheTable { get; set; }

        /// <summary>
        /// Столбец, однозначно определяющий строку.
        /// </summary>
        public string IdColumn { get; set; }

        /// <summary>
        /// Столбец ссылки строки.
        /// </summary>
        public string LinkColumn { get; set; }

        public DateTime Created { get; set; }

        public DateTime ExpiresAt { get; set; }
    }
}
