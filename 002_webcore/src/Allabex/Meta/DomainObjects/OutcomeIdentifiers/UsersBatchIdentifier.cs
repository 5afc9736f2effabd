using Allabex.Core.DomainObjects.OutcomeIdentifiers;

namespace Allabex.Meta.DomainObjects.OutcomeIdentifiers
{
    /// <summary>
    /// Идентификатор формы пакетного создания пользователей (параметров у неё нет).
    /// </summary>
    public class UsersBatchIdentifier : IOutcomeIdentifier
    {
    }
}
