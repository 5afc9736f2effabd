namespace Allabex.Meta.DomainObjects.OutcomeIdentifiers
{
    /// <summary>
    /// Идентификатор схемы или настроек объекта: код объекта и, для схемы документа, его ссылка.
    /// </summary>
    public class DocumentSchemaIdentifier : DocumentIdentifier
    {
        public DocumentSchemaIdentifier()
        {
        }

        public DocumentSchemaIdentifier(string objectCode)
            : base(objectCode)
        {
        }

        /// <summary>
        /// Ссылка документа.
        /// </summary>
        public string Link { get; set; }
    }
}
