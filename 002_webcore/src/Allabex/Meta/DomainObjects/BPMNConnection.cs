using System.Collections.Generic;
using System.Drawing;

namespace Allabex.Meta.DomainObjects
{
    /// <summary>
    /// Связь объектов маршрута, прочитанная из XPDL.
    /// </summary>
    public class BPMNConnection
    {
        /// <summary>
        /// Код связи (идентификатор перехода XPDL).
        /// </summary>
        public string Code { get; set; }

        public string Title { get; set; }

        public string Note { get; set; }

        /// <summary>
        /// Код объекта-источника.
        /// </summary>
        public string Source { get; set; }

        /// <summary>
        /// Код объекта-назначения.
        /// </summary>
        public string Recip { get; set; }

        /// <summary>
        /// Точки подключения: X — точка выхода источника, Y — точка входа назначения.
        /// </summary>
        public Point ConnectPoint { get; set; }

        /// <summary>
        /// Точки линии связи по порядку.
        /// </summary>
        public List<Point> LinePoints { get; set; } = new List<Point>();

        public string TitleContent { get; set; }

        public Size TitleSize { get; set; }

        public Point TitlePosition { get; set; }
    }
}
