using System.Data;

namespace Allabex.Meta.DomainObjects
{
    /// <summary>
    /// Заголовок маршрута, прочитанного из XPDL.
    /// </summary>
    public class BPMNRouteInfo
    {
        /// <summary>
        /// Идентификатор процесса XPDL (становится guid маршрута).
        /// </summary>
        public string ID { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Короткое наименование; если задано, им называется маршрут.
        /// </summary>
        public string SName { get; set; }

        /// <summary>
        /// Масштаб схемы, %.
        /// </summary>
        public int Scale { get; set; } = 100;

        /// <summary>
        /// Общая для загружаемых файлов таблица связей состояний: строка на каждую прочитанную связь
        /// (файл, код связи, объект-источник, объект-назначение).
        /// </summary>
        public DataTable StructStateConnTable { get; set; }
    }
}
