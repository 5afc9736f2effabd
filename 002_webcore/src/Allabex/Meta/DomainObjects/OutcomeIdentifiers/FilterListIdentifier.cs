namespace Allabex.Meta.DomainObjects.OutcomeIdentifiers
{
    /// <summary>
    /// Идентификатор сохранённых фильтров списка объекта.
    /// </summary>
    public class FilterListIdentifier : DocumentIdentifier
    {
        /// <summary>
        /// Имя фильтра, которым ограничивается выборка; null — все фильтры объекта.
        /// </summary>
        public string Name { get; set; }
    }
}
