namespace Allabex.Core.DomainObjects.Nodes
{
    /// <summary>
    /// Элемент навигационного дерева (меню, список рабочих столов, настройки объекта).
    /// </summary>
    public interface INavigationItem
    {
        /// <summary>
        /// Идентификатор узла.
        /// </summary>
        string NodeId { get; }

        /// <summary>
        /// Наименование.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Имя значка (клиент показывает его классом "ks-icon-имя").
        /// </summary>
        string Image { get; }

        /// <summary>
        /// Код объекта, который открывает узел.
        /// </summary>
        string Code { get; }
    }
}
