namespace Allabex.Core.DomainObjects.MailManager
{
    /// <summary>
    /// Документ, связанный с письмом.
    /// </summary>
    public class MailRelatedDocument
    {
        /// <summary>
        /// Код объекта документа.
        /// </summary>
        public string ObjCode { get; set; }

        /// <summary>
        /// Ссылка на документ.
        /// </summary>
        public int? Link { get; set; }

        /// <summary>
        /// Наименование документа.
        /// </summary>
        public string Name { get; set; }
    }
}
