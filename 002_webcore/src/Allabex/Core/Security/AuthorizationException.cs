using System;

namespace Allabex.Core.Security
{
    /// <summary>
    /// Пользователь не вошёл в систему или его сессия не авторизована.
    /// </summary>
    public class AuthorizationException : Exception
    {
        public AuthorizationException() : base("Пользователь не авторизован.")
        {
        }
    }
}
