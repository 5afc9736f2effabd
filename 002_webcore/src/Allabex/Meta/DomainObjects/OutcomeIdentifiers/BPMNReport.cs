namespace Allabex.Meta.DomainObjects.OutcomeIdentifiers
{
    /// <summary>
    /// Параметры отчёта по маршруту бизнес-процесса.
    /// </summary>
    public class BPMNReport
    {
        /// <summary>
        /// Идентификатор маршрута.
        /// </summary>
        public int Link { get; set; }

        /// <summary>
        /// Код объекта маршрута (узла); пусто — все объекты.
        /// </summary>
        public string ObjCode { get; set; }
    }
}
