namespace Allabex.Meta.DomainObjects
{
    /// <summary>
    /// Настройки документа (объекта).
    /// </summary>
    public class DocumentSettingsOutcome
    {
        /// <summary>
        /// Псевдонимы таблиц данных объекта.
        /// </summary>
        public ObjectAliases.ObjectAliases ObjectAliases { get; set; }
    }
}
