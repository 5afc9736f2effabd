using System.Collections.Generic;

namespace Allabex.Core.DomainObjects.Desktop
{
    /// <summary>
    /// Виджет рабочего стола: вариант, данные которого он показывает, и место на рабочем столе.
    /// </summary>
    public class DesktopWidget
    {
        /// <summary>Ссылка на виджет; "-1" или пусто — новый.</summary>
        public string Link { get; set; }

        /// <summary>Код области (группы) рабочего стола.</summary>
        public string GroupCode { get; set; }

        /// <summary>Код варианта, данные которого показывает виджет.</summary>
        public string SqueryCode { get; set; }

        public WidgetType WidgetType { get; set; }

        /// <summary>Строка раскладки.</summary>
        public int Row { get; set; }

        /// <summary>Колонка раскладки.</summary>
        public int Column { get; set; }

        public int? Width { get; set; }

        public int? Height { get; set; }

        public string Title { get; set; }

        /// <summary>Период обновления, секунды.</summary>
        public int? RefreshPeriod { get; set; }

        public bool Collapsed { get; set; }

        public string Color { get; set; }

        public bool ShowHeader { get; set; } = true;

        public string ObjCode { get; set; }

        public string LinkVar { get; set; }

        public string SourceLink { get; set; }

        /// <summary>Параметры виджета.</summary>
        public List<WidgetParams> Params { get; set; } = new List<WidgetParams>();
    }
}
