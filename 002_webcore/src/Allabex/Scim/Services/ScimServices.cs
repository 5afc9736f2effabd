namespace Allabex.Scim.Services
{
    /// <summary>Группы пользователей SCIM.</summary>
    public interface IGroupsService
    {
    }

    /// <summary>Пользователи SCIM.</summary>
    public interface IUsersService
    {
    }

    /// <summary>
    /// Neither this class nor its interface declares members.
    /// </summary>
    public class GroupsService : IGroupsService
    {
    }

    public class UsersService : IUsersService
    {
    }
}
