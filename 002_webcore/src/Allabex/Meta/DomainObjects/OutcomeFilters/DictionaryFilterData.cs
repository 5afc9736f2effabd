namespace Allabex.Meta.DomainObjects.OutcomeFilters
{
    /// <summary>
    /// Условия загрузки справочника.
    /// </summary>
    public class DictionaryFilterData : DocumentListFilterData
    {
    }
}
