namespace Allabex.Meta.DomainModels.BatchLoad
{
    /// <summary>
    /// Ход загрузки строк результата <typeparamref name="TOutcome"/>: текст, число строк всего и загруженных.
    /// </summary>
    public class DataLoaderProgressStateTPL<TOutcome>
    {
        public string Message { get; set; }

        /// <summary>
        /// Число строк всего; 0 — неизвестно.
        /// </summary>
        public long AllRowsCount { get; set; }

        /// <summary>
        /// Число загруженных строк.
        /// </summary>
        public long RowsCount { get; set; }
    }
}
