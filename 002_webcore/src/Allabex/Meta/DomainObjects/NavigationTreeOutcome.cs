using Allabex.Core.Data;
using Allabex.Core.DomainObjects.Nodes;
using Allabex.Core.Tree;

namespace Allabex.Meta.DomainObjects
{
    /// <summary>
    /// Навигационное дерево (например, список рабочих столов пользователя).
    /// </summary>
    public class NavigationTreeOutcome : IOutcome
    {
        public ITree<INavigationItem> Tree { get; set; }
    }
}
