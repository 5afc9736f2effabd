using Allabex.Core.DomainObjects.Abstract.Adapters;

namespace Allabex.Core.DomainObjects.Adapters
{
    /// <summary>
    /// Адаптер менеджера авторизации: через него служба авторизации сопоставляет внешнюю учётную
    /// запись (ЕСИА) с учётной записью базы данных. Передаётся в
    /// <see cref="Allabex.Webservice.Lib.AuthorizationServiceHelper.GetAccountDescriptionAsync"/>.
    /// </summary>
    public class AuthorizationManagerAdapter : IAdapter
    {
    }
}
