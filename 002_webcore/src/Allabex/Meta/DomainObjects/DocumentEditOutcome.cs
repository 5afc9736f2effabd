using Allabex.Core.Data;

namespace Allabex.Meta.DomainObjects
{
    /// <summary>
    /// PENDING (bpmn): stands until lists' DocumentEditOutcome (on desk's SchemableRelationalOutcome) is merged.
    /// Документ для редактирования: наборы строк, идентификатор записи и права доступа.
    /// </summary>
    public class DocumentEditOutcome : RelationalOutcome
    {
        /// <summary>
        /// Идентификатор записи.
        /// </summary>
        public string Link { get; set; }

        /// <summary>
        /// Права доступа: 0, 1 — изменение разрешено; больше 1 — только просмотр.
        /// </summary>
        public int AccessFlag { get; set; }
    }
}
