namespace Allabex.Meta.DomainObjects.OutcomeIdentifiers
{
    /// <summary>
    /// Список документов объекта бизнес-процесса (дерево BPMS): объект, конфигурация его списка и
    /// столбцы группировки из этой конфигурации.
    /// </summary>
    public class BPMSDocumentListIdentifier : DocumentListIdentifier
    {
        /// <summary>
        /// GUID объекта бизнес-процесса (маршрута).
        /// </summary>
        public string BpmsObject { get; set; }

        /// <summary>
        /// Конфигурация списка объекта; 0 — без конфигурации.
        /// </summary>
        public int BpmsObjectConfig { get; set; }

        /// <summary>
        /// Столбцы, по которым клиент группирует строки.
        /// </summary>
        public string[] GroupedColumns { get; set; }
    }
}
