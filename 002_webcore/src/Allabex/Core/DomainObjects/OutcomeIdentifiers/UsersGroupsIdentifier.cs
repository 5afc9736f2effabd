namespace Allabex.Core.DomainObjects.OutcomeIdentifiers
{
    /// <summary>
    /// Какой список пользователей и групп загрузить.
    /// </summary>
    public class UsersGroupsIdentifier
    {
        public UsersGroupsMode Mode { get; set; }

        /// <summary>Пользователь, для которого строится список.</summary>
        public int UserId { get; set; }

        /// <summary>Код объекта, для которого строится список (может быть пустым).</summary>
        public string ObjectCode { get; set; }
    }
}
