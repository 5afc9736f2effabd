using System.Collections.Generic;

namespace Allabex.Core.Tree
{
    /// <summary>
    /// Упорядоченный набор прямых потомков узла.
    /// </summary>
    /// <typeparam name="T">Тип данных узлов.</typeparam>
    public class NodeCollection<T>
    {
        private readonly List<INode<T>> m_nodes = new List<INode<T>>();

        /// <summary>
        /// Узлы в порядке добавления.
        /// </summary>
        public IEnumerable<INode<T>> Nodes => m_nodes;

        /// <summary>
        /// Число узлов.
        /// </summary>
        public int Count => m_nodes.Count;

        internal void Add(INode<T> node)
        {
            m_nodes.Add(node);
        }
    }
}
