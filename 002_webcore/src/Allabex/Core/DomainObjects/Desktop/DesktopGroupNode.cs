namespace Allabex.Core.DomainObjects.Desktop
{
    /// <summary>
    /// Ярлык на рабочем столе: ссылка на источник (вариант объекта) и его наименование.
    /// </summary>
    public class DesktopGroupNode
    {
        /// <summary>
        /// Ссылка на источник ярлыка.
        /// </summary>
        public string SourceLink { get; set; }

        /// <summary>
        /// Наименование источника.
        /// </summary>
        public string Name { get; set; }
    }
}
