namespace Allabex.Core.Tree
{
    /// <summary>
    /// Дерево: корень без данных, прямые потомки которого — узлы верхнего уровня.
    /// </summary>
    /// <typeparam name="T">Тип данных узлов.</typeparam>
    public interface ITree<T>
    {
        /// <summary>
        /// Узлы верхнего уровня.
        /// </summary>
        NodeCollection<T> DirectChildren { get; }

        /// <summary>
        /// Добавляет узел верхнего уровня.
        /// </summary>
        /// <returns>Добавленный узел.</returns>
        INode<T> AddChild(T data);
    }
}
