using Allabex.Core.Data;
using Allabex.Core.DomainObjects.Nodes;
using Allabex.Core.Tree;

namespace Allabex.Core.DomainObjects.Settings
{
    /// <summary>
    /// Дерево настроек объекта для редактора: группы и настройки в них.
    /// </summary>
    public class ObjSettingsOutcome : IOutcome
    {
        public ITree<INavigationItem> Tree { get; set; }
    }
}
