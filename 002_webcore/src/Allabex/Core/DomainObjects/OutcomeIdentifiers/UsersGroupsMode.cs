namespace Allabex.Core.DomainObjects.OutcomeIdentifiers
{
    /// <summary>
    /// Режим дерева пользователей и групп.
    /// </summary>
    public enum UsersGroupsMode
    {
        /// <summary>
        /// Группы с их пользователями и пользователи вне групп.
        /// </summary>
        All = 0,

        /// <summary>
        /// Только группы.
        /// </summary>
        Groups = 1
    }
}
