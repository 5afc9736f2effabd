namespace Allabex.Core.DomainObjects.OutcomeIdentifiers
{
    /// <summary>
    /// Вид списка пользователей и групп.
    /// </summary>
    public enum UsersGroupsMode
    {
        /// <summary>Пользователь и его группы.</summary>
        SimpleNodes,
        /// <summary>Все пользователи и группы (расширенный режим).</summary>
        AdvancedNodes
    }
}
