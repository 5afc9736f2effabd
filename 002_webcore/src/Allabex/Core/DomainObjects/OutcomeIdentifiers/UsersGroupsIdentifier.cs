using Allabex.Core.Data;

namespace Allabex.Core.DomainObjects.OutcomeIdentifiers
{
    /// <summary>
    /// Что загружает дерево пользователей и групп: режим, пользователь, для которого строится
    /// дерево, и объект.
    /// </summary>
    public class UsersGroupsIdentifier : IOutcomeIdentifier
    {
        /// <summary>
        /// Режим дерева.
        /// </summary>
        public UsersGroupsMode Mode { get; set; }

        /// <summary>
        /// Пользователь, для которого строится дерево.
        /// </summary>
        public int UserId { get; set; }

        /// <summary>
        /// Код объекта, для которого строится дерево (может быть пустым).
        /// </summary>
        public string ObjectCode { get; set; }
    }
}
