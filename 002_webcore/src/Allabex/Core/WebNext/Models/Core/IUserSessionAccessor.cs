using web_core;

namespace Allabex.Core.WebNext.Models.Core
{
    /// <summary>
    /// Сессия пользователя текущего запроса.
    /// </summary>
    public interface IUserSessionAccessor
    {
        UserSession UserSession { get; }
    }
}
