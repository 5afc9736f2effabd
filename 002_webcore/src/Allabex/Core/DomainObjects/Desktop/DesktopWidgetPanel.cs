using System.Collections.Generic;

namespace Allabex.Core.DomainObjects.Desktop
{
    /// <summary>
    /// Панель виджетов рабочего стола.
    /// </summary>
    public class DesktopWidgetPanel
    {
        public DesktopWidgetPanelSettings Settings { get; set; } = new DesktopWidgetPanelSettings();
    }

    /// <summary>
    /// Настройки панели виджетов: её виджеты.
    /// </summary>
    public class DesktopWidgetPanelSettings
    {
        public List<DesktopWidget> Widgets { get; set; } = new List<DesktopWidget>();
    }
}
