namespace Allabex.Core.DomainObjects.Desktop
{
    /// <summary>
    /// Область (группа) рабочего стола.
    /// </summary>
    public class DesktopGroupItem
    {
        /// <summary>Код области; UNGROUP_CODE — пространство вне групп.</summary>
        public string Code { get; set; }

        public string Name { get; set; }

        public int SortOrder { get; set; }

        public bool Collapsed { get; set; }

        public int? Width { get; set; }

        public int? Height { get; set; }

        public DesktopBackgroundMode BackgroundMode { get; set; }
    }
}
