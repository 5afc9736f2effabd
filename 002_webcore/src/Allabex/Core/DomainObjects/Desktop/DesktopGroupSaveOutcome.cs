using System.Collections.Generic;

namespace Allabex.Core.DomainObjects.Desktop
{
    /// <summary>
    /// Изменения рабочего стола, как их присылает клиент: строки значений в виде литералов SQL
    /// ('текст', число или null). Состав строк описан в db/20-desktops.sql (desktop, desktop_group,
    /// desktop_widget).
    /// </summary>
    public class DesktopGroupSaveOutcome
    {
        /// <summary>Изменённые области.</summary>
        public List<string[]> Items { get; set; } = new List<string[]>();

        /// <summary>Изменённые виджеты (по 19 значений).</summary>
        public List<string[]> Widgets { get; set; } = new List<string[]>();

        /// <summary>Свойства рабочего стола: [Link, 'Name', mode, 'Owner', active, global, 'Id', Ratio].</summary>
        public string[] Desktop { get; set; }

        /// <summary>Фоновый рисунок.</summary>
        public byte[] Image { get; set; }

        /// <summary>Фоновый рисунок изменён.</summary>
        public bool ImageModified { get; set; }

        /// <summary>Ссылка на рабочий стол.</summary>
        public string Link { get; set; }
    }
}
