namespace Allabex.Meta.DomainObjects.OutcomeIdentifiers
{
    /// <summary>
    /// Идентификатор панели инструментов объекта.
    /// </summary>
    public class ToolbarIdentifier
    {
        /// <summary>
        /// Код объекта.
        /// </summary>
        public string ObjectCode { get; set; }

        /// <summary>
        /// Код документа; кнопки без кода документа есть у всех документов объекта.
        /// </summary>
        public string DocCode { get; set; }

        /// <summary>
        /// Ссылка варианта, для которого строится панель.
        /// </summary>
        public object LinkVar { get; set; }

        /// <summary>
        /// Показывать только видимые кнопки.
        /// </summary>
        public bool Visible { get; set; }

        /// <summary>
        /// Показывать панель.
        /// </summary>
        public bool BVisible { get; set; }
    }
}
