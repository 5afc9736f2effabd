using System.Drawing;

namespace Allabex.Meta.DomainObjects
{
    /// <summary>
    /// Объект маршрута, прочитанный из XPDL.
    /// </summary>
    public class BPMNElement
    {
        /// <summary>
        /// Код объекта (идентификатор действия XPDL).
        /// </summary>
        public string Code { get; set; }

        public string Title { get; set; }

        public string Note { get; set; }

        public BPMNElementType BPMNElementType { get; set; }

        /// <summary>
        /// Положение на схеме.
        /// </summary>
        public Point Position { get; set; }

        /// <summary>
        /// Размер на схеме.
        /// </summary>
        public Size Size { get; set; }

        /// <summary>
        /// Текст надписи.
        /// </summary>
        public string TitleContent { get; set; }

        public Size TitleSize { get; set; }

        public Point TitlePosition { get; set; }
    }
}
