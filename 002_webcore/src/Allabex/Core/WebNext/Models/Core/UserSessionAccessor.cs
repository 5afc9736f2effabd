/*
 * Resolves the user session of the current HTTP request at most once per accessor. It reads the
 * client id from the request and looks it up in the session storage.
 */
using Microsoft.AspNetCore.Http;
using web_core;
using web_core.Models;

namespace Allabex.Core.WebNext.Models.Core
{
    /// <summary>
    /// Находит авторизованную сессию по clientId запроса (строка запроса, заголовок, форма, cookie).
    /// </summary>
    public class UserSessionAccessor : IUserSessionAccessor
    {
        private readonly IHttpContextAccessor m_httpContextAccessor;
        private readonly IUserSessionStorage m_userSessionStorage;
        private UserSession m_userSession;

        public UserSessionAccessor(IHttpContextAccessor httpContextAccessor, IUserSessionStorage userSessionStorage)
        {
            m_httpContextAccessor = httpContextAccessor;
            m_userSessionStorage = userSessionStorage;
        }

        /// <summary>
        /// Blocks on the async lookup. A missing HttpContext passes a null client id. A null result
        /// is not cached, so the next read repeats the lookup.
        /// </summary>
        public UserSession UserSession => m_userSession ??= UserSession.GetCurrentUserAsync(m_httpContextAccessor.HttpContext?.GetClientId(), m_userSessionStorage).GetAwaiter().GetResult();
    }
}
