namespace Allabex.Core.DomainObjects
{
    /// <summary>
    /// Вид виджета рабочего стола; клиент передаёт его числом.
    /// </summary>
    public enum WidgetType
    {
        /// <summary>Таблица.</summary>
        Table,
        /// <summary>Диаграмма.</summary>
        Chart,
        /// <summary>Список счетов.</summary>
        List,
        /// <summary>Показатель.</summary>
        Indicator,
        /// <summary>Маршрут BPMN.</summary>
        BPMN
    }
}
