namespace Allabex.Meta.DomainObjects
{
    /// <summary>
    /// Результат записи набора ссылок: ключ набора, по которому список загружается с параметром @SRID.
    /// </summary>
    public class InsertSysLinksResult
    {
        /// <summary>
        /// Ключ набора ссылок.
        /// </summary>
        public string GuidResult { get; set; }

        /// <summary>
        /// Число записанных ссылок.
        /// </summary>
        public int Count { get; set; }
    }
}
