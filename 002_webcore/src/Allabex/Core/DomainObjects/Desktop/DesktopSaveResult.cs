using System.Collections.Generic;
using Allabex.Core.Data;

namespace Allabex.Core.DomainObjects.Desktop
{
    /// <summary>
    /// Результат операции над рабочими столами.
    /// </summary>
    public class DesktopSaveResult
    {
        /// <summary>Сохранённый рабочий стол.</summary>
        public DesktopGroupOutcome Outcome { get; set; }

        /// <summary>Выгруженные рабочие столы.</summary>
        public List<DesktopGroupOutcome> Outcomes { get; set; } = new List<DesktopGroupOutcome>();

        /// <summary>Строки, которые вернула операция (например, пользователи рабочего стола).</summary>
        public RelationalOutcome RelationOutcome { get; set; }
    }
}
