namespace Allabex.Meta.DomainObjects
{
    /// <summary>
    /// Формат выгрузки (загрузки) маршрутов бизнес-процессов.
    /// </summary>
    public enum BPMNExport
    {
        /// <summary>
        /// Справочник маршрутов: все выбранные маршруты в одном файле; при загрузке маршруты сохраняются в базе.
        /// </summary>
        Dict,

        /// <summary>
        /// Маршрут: по файлу на маршрут; при загрузке маршрут открывается в редакторе.
        /// </summary>
        Router,

        /// <summary>
        /// XPDL (формат WfMC).
        /// </summary>
        XPDL,

        /// <summary>
        /// Загрузка справочника маршрутов.
        /// </summary>
        Import
    }
}
