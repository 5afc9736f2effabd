namespace Allabex.Core.DomainObjects.Desktop
{
    /// <summary>
    /// Параметр виджета (имя и значение), хранится в XML параметров виджета.
    /// </summary>
    public class WidgetParams
    {
        public string Name { get; set; }

        public string Value { get; set; }
    }
}
