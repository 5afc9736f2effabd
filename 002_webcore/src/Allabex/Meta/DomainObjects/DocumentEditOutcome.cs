using Allabex.Core.DomainObjects;

namespace Allabex.Meta.DomainObjects
{
    /// <summary>
    /// Данные документа для редактирования: таблицы документа, его ссылка и права на него.
    /// </summary>
    public class DocumentEditOutcome : SchemableRelationalOutcome
    {
        /// <summary>
        /// Ссылка документа.
        /// </summary>
        public string Link { get; set; }

        /// <summary>
        /// Маска доступа к документу; больше 1 — только просмотр.
        /// </summary>
        public int AccessFlag { get; set; }
    }
}
