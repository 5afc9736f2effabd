namespace Allabex.Meta.DomainObjects.OutcomeIdentifiers
{
    /// <summary>
    /// Идентификатор запроса метаданных объекта (dbo.meta_query): код объекта, код запроса, ссылки документов
    /// (<see cref="DocumentListIdentifier.Links"/>, null — все документы) и параметры объекта.
    /// </summary>
    public class ExecuteQueryIdentifier : DocumentListIdentifier
    {
        /// <summary>
        /// Код запроса объекта.
        /// </summary>
        public string QueryCode { get; set; }
    }
}
