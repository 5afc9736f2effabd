using System.Collections.Generic;
using Allabex.Core.DomainObjects.Bookmark;

namespace Allabex.Core.DomainObjects.Desktop
{
    /// <summary>
    /// Что сделать с рабочим столом при DesktopOperationAsync адаптера области рабочего стола.
    /// </summary>
    public class DesktopSaveIdentifier
    {
        public DesktopSaveIdentifier(DesktopEnum target, DesktopGroupOutcome desktop, List<string> links = null)
        {
            Target = target;
            Desktop = desktop;
            Links = links;
        }

        /// <summary>Операция.</summary>
        public DesktopEnum Target { get; }

        /// <summary>Рабочий стол.</summary>
        public DesktopGroupOutcome Desktop { get; }

        /// <summary>Ссылки, к которым относится операция.</summary>
        public List<string> Links { get; }
    }
}
