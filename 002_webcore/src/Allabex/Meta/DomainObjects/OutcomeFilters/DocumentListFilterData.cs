namespace Allabex.Meta.DomainObjects.OutcomeFilters
{
    /// <summary>
    /// Условия загрузки списка: к условиям документа добавляется строка поиска.
    /// </summary>
    public class DocumentListFilterData : DocumentFilterData
    {
        /// <summary>
        /// Текст, который ищется в текстовых столбцах строк списка (без учёта регистра).
        /// </summary>
        public string SearchText { get; set; }
    }
}
