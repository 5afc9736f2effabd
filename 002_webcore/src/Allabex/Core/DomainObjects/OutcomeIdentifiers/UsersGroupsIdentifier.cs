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
    }
}
