using System;
using Allabex.Core.Data;
using Allabex.Core.DomainObjects.Nodes;
using Allabex.Core.Tree;

namespace Allabex.Core.DomainObjects.MainMenu.Model
{
    /// <summary>
    /// Главное меню пользователя: дерево пунктов и время последнего изменения меню.
    /// </summary>
    public class MainMenuOutcome : IOutcome
    {
        /// <summary>
        /// Меню не изменялось после времени, которое передал клиент; дерево тогда не загружается.
        /// </summary>
        public bool IsNotModified { get; set; }

        /// <summary>
        /// Время последнего изменения меню.
        /// </summary>
        public DateTime ModificationTime { get; set; }

        /// <summary>
        /// Пункты меню, видимые пользователю; null, если меню не изменялось.
        /// </summary>
        public ITree<INavigationItem> Tree { get; set; }
    }
}
