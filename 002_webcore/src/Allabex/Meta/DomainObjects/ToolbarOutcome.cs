using System;
using System.Collections.Generic;
using Allabex.Core.Data;

namespace Allabex.Meta.DomainObjects
{
    /// <summary>
    /// Панель инструментов объекта.
    /// </summary>
    public class ToolbarOutcome : IOutcome
    {
        /// <summary>
        /// Панель не изменилась позже времени, которое передал клиент; кнопки тогда не передаются.
        /// </summary>
        public bool IsNotModified { get; set; }

        /// <summary>
        /// Время изменения панели.
        /// </summary>
        public DateTime ModificationTime { get; set; }

        /// <summary>
        /// Кнопки по порядку.
        /// </summary>
        public List<ToolbarButton> Buttons { get; set; } = new List<ToolbarButton>();
    }

    /// <summary>
    /// Кнопка панели инструментов.
    /// </summary>
    public class ToolbarButton
    {
        public string Code { get; set; }

        public string Title { get; set; }

        public string Icon { get; set; }

        public bool Visible { get; set; }
    }
}
