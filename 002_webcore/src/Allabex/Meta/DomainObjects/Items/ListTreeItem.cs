using System.Data;
using Allabex.Core.DomainObjects.Nodes;

namespace Allabex.Meta.DomainObjects.Items
{
    /// <summary>
    /// Узел дерева списка: поля узла (ключ, наименование, значок, код) и строка списка, из которой он построен.
    /// </summary>
    public class ListTreeItem : NavigationItem
    {
        /// <summary>
        /// Строка списка узла.
        /// </summary>
        public DataRow DataRow { get; set; }
    }
}
