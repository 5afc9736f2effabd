namespace Allabex.Meta.Service.ListCache.Models
{
    /// <summary>
    /// Общие части запросов к кэшу списков.
    /// </summary>
    public static class QueryModelCommon
    {
        /// <summary>
        /// Сортировка по полю: направление "asc" или "desc".
        /// </summary>
        public class Sorter
        {
            public string property;
            public string direction;
        }
    }
}
