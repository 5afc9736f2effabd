using Allabex.Core.Configuration;

namespace Allabex.Webservice.Lib.Models
{
    /// <summary>
    /// Сведения о входе из утверждений токена доступа: пользователь и база данных, к которой он подключается.
    /// </summary>
    public class UserClaims
    {
        /// <summary>
        /// Имя пользователя (preferred_username).
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Сервер базы данных (server).
        /// </summary>
        public string Server { get; set; }

        /// <summary>
        /// База данных (database).
        /// </summary>
        public string Database { get; set; }

        /// <summary>
        /// Тип сервера базы данных (datasourcetype); null — не задан.
        /// </summary>
        public DataSourceTypes? DataSourceType { get; set; }
    }
}
