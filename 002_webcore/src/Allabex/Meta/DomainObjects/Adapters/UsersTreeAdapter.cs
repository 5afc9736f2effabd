using Allabex.Core.DomainObjects.Abstract.Adapters;

namespace Allabex.Meta.DomainObjects.Adapters
{
    /// <summary>
    /// Адаптер формы пользователя в дереве пользователей и групп (UsersTreeController): документ
    /// пользователя (объект USERS) загружает <see cref="DocumentEditAdapter"/> по метаданным.
    /// </summary>
    public class UsersTreeAdapter : IAdapter
    {
    }
}
