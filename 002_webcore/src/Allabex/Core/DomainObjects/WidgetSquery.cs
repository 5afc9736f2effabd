namespace Allabex.Core.DomainObjects
{
    /// <summary>
    /// Запрос данных виджета: вариант (строка object_var) по коду или ссылке и вид виджета.
    /// </summary>
    public class WidgetSquery
    {
        /// <summary>
        /// Код варианта.
        /// </summary>
        public string SqueryCode { get; set; }

        /// <summary>
        /// Ссылка на вариант; используется, если код не задан.
        /// </summary>
        public int Link { get; set; }

        /// <summary>
        /// Вид виджета.
        /// </summary>
        public WidgetType WidgetType { get; set; }
    }
}
