namespace Allabex.Core.Tree
{
    /// <summary>
    /// Дерево в памяти: сам объект — корень без данных, а каждый добавленный узел — тоже <see cref="NodeTree{T}"/>.
    /// </summary>
    /// <typeparam name="T">Тип данных узлов.</typeparam>
    public class NodeTree<T> : ITree<T>, INode<T>
    {
        /// <summary>
        /// Пустое дерево (корень без данных).
        /// </summary>
        public NodeTree()
        {
        }

        private NodeTree(T data)
        {
            Data = data;
        }

        /// <inheritdoc />
        public T Data { get; }

        /// <inheritdoc />
        public NodeCollection<T> DirectChildren { get; } = new NodeCollection<T>();

        /// <inheritdoc />
        public int DirectChildCount => DirectChildren.Count;

        /// <inheritdoc />
        public bool HasChild => DirectChildren.Count > 0;

        /// <inheritdoc />
        public INode<T> AddChild(T data)
        {
            var node = new NodeTree<T>(data);
            DirectChildren.Add(node);
            return node;
        }
    }
}
