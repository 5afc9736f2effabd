using Allabex.Meta.DomainObjects.OutcomeFilters;

namespace Allabex.Meta.DomainObjects.OutcomeIdentifiers
{
    /// <summary>
    /// Идентификатор объекта (документа): его код и условия загрузки.
    /// </summary>
    public class DocumentIdentifier
    {
        public DocumentIdentifier()
        {
            FilterData = new DocumentFilterData();
        }

        public DocumentIdentifier(string objectCode)
            : this()
        {
            ObjectCode = objectCode;
        }

        /// <summary>
        /// Код объекта.
        /// </summary>
        public string ObjectCode { get; set; }

        /// <summary>
        /// Условия загрузки.
        /// </summary>
        public DocumentFilterData FilterData { get; set; }
    }
}
