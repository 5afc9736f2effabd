namespace Allabex.Meta.DomainObjects.OutcomeFilters
{
    /// <summary>
    /// Условия загрузки документа для редактирования.
    /// </summary>
    public class DocumentEditFilterData
    {
        /// <summary>
        /// Код документа-владельца.
        /// </summary>
        public string DocCode { get; set; }

        /// <summary>
        /// Режим открытия ("copy" — копия, иначе режим просмотра или редактирования).
        /// </summary>
        public string CMode { get; set; }

        /// <summary>
        /// Не проверять права доступа (просмотр).
        /// </summary>
        public bool NoCheckAccess { get; set; }
    }
}
