namespace Allabex.Meta.DomainObjects.OutcomeIdentifiers
{
    /// <summary>
    /// Маршрут, открываемый в редакторе бизнес-процессов.
    /// </summary>
    public class BPMNIdentifier : DocumentEditIdentifier
    {
        public BPMNIdentifier()
        {
        }

        /// <param name="objectCode">Код объекта маршрутов.</param>
        /// <param name="link">Идентификатор маршрута; отрицательный — новый маршрут.</param>
        /// <param name="docCode">Код документа, из которого открыт маршрут.</param>
        public BPMNIdentifier(string objectCode, string link, string docCode = null)
            : base(objectCode, link)
        {
            FilterData.DocCode = docCode;
        }

        /// <summary>
        /// Режим редактора.
        /// </summary>
        public BPMNMode BPMNMode { get; set; }
    }
}
