namespace Allabex.Meta.DomainObjects.OutcomeIdentifiers
{
    /// <summary>
    /// Режим редактора маршрутов.
    /// </summary>
    public enum BPMNMode
    {
        /// <summary>
        /// Маршрут бизнес-процесса (таблицы bpms_router, bpms_object, ...).
        /// </summary>
        Router,

        /// <summary>
        /// Маршрут виджета (таблицы bpms_wdt_*).
        /// </summary>
        WidgetRouter
    }
}
