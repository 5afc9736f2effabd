using Allabex.Meta.DomainObjects.OutcomeFilters;

namespace Allabex.Meta.DomainObjects.OutcomeIdentifiers
{
    /// <summary>
    /// Документ, открываемый для редактирования: код объекта и идентификатор записи.
    /// </summary>
    public class DocumentEditIdentifier
    {
        public DocumentEditIdentifier()
        {
        }

        public DocumentEditIdentifier(string objectCode, string link)
        {
            ObjectCode = objectCode;
            Link = link;
        }

        /// <summary>
        /// Код объекта.
        /// </summary>
        public string ObjectCode { get; set; }

        /// <summary>
        /// Идентификатор записи; отрицательный — новая запись.
        /// </summary>
        public string Link { get; set; }

        /// <summary>
        /// Условия загрузки.
        /// </summary>
        public DocumentEditFilterData FilterData { get; set; } = new DocumentEditFilterData();

        /// <summary>
        /// Не брать документ из кэша.
        /// </summary>
        public bool NoCache { get; set; }

        /// <summary>
        /// Документ без панели инструментов.
        /// </summary>
        public bool IsWithoutToolbar { get; set; }

        /// <summary>
        /// После сохранения клиент не меняет адрес документа.
        /// </summary>
        public bool NotUpdateAfterSaving { get; set; }
    }
}
