using System;

namespace Allabex.Core.Configuration
{
    /// <summary>
    /// Способы входа пользователя; маска разрешённых способов задаётся настройкой AuthorizationMask.
    /// </summary>
    [Flags]
    public enum AuthorizationType
    {
        None = 0,
        UserPassword = 1,
        ActiveDirectory = 2,
        Ssds3 = 4,
        SAML = 8,
        Local = 16,
        OpenIdConnect = 32,
        Keycloak = 64,
        ESIA = 128
    }

    public static class AuthorizationTypeExtensions
    {
        /// <summary>
        /// Есть ли в маске хотя бы один способ из набора.
        /// </summary>
        public static bool HasAnyFlagsFromSet(this AuthorizationType mask, AuthorizationType set)
        {
            return (mask & set) != 0;
        }
    }
}
