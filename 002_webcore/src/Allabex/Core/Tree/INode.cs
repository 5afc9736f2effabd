namespace Allabex.Core.Tree
{
    /// <summary>
    /// Узел дерева: данные узла и его прямые потомки.
    /// </summary>
    /// <typeparam name="T">Тип данных узла.</typeparam>
    public interface INode<T>
    {
        /// <summary>
        /// Данные узла.
        /// </summary>
        T Data { get; }

        /// <summary>
        /// Прямые потомки узла.
        /// </summary>
        NodeCollection<T> DirectChildren { get; }

        /// <summary>
        /// Число прямых потомков.
        /// </summary>
        int DirectChildCount { get; }

        /// <summary>
        /// У узла есть потомки.
        /// </summary>
        bool HasChild { get; }

        /// <summary>
        /// Добавляет потомка с указанными данными (null — узел без данных, например недоступный пользователю).
        /// </summary>
        /// <returns>Добавленный узел.</returns>
        INode<T> AddChild(T data);
    }
}
