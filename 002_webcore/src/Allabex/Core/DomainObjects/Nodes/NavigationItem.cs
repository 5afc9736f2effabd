namespace Allabex.Core.DomainObjects.Nodes
{
    /// <summary>
    /// Элемент навигационного дерева с отметкой, цветом и начертанием текста.
    /// </summary>
    public class NavigationItem : INavigationItem
    {
        /// <inheritdoc />
        public string NodeId { get; set; }

        /// <inheritdoc />
        public string Name { get; set; }

        /// <inheritdoc />
        public string Image { get; set; }

        /// <inheritdoc />
        public string Code { get; set; }

        /// <summary>
        /// Цвет текста: имя известного цвета или упакованное целое ARGB; пусто — цвет по умолчанию.
        /// </summary>
        public string Color { get; set; }

        /// <summary>
        /// Отметка узла; null — узел без флажка.
        /// </summary>
        public bool? Checked { get; set; }

        /// <summary>
        /// Начертание текста узла.
        /// </summary>
        public NodeFontStyle NodeFontStyle { get; set; }
    }
}
