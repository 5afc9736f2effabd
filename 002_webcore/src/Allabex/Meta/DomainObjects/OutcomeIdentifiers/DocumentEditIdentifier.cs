namespace Allabex.Meta.DomainObjects.OutcomeIdentifiers
{
    /// <summary>
    /// Документ, открываемый для редактирования: код объекта и идентификатор записи.
    /// </summary>
    public class DocumentEditIdentifier : DocumentIdentifier
    {
        public DocumentEditIdentifier()
        {
        }

        public DocumentEditIdentifier(string objectCode, string link)
            : base(objectCode)
        {
            Link = link;
        }

        /// <summary>
        /// Идентификатор записи; отрицательный — новая запись.
        /// </summary>
        public string Link { get; set; }

        /// <summary>
        /// После сохранения клиент не меняет адрес документа.
        /// </summary>
        public bool NotUpdateAfterSaving { get; set; }
    }
}
