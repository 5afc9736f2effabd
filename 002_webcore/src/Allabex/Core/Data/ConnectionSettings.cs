using Allabex.Core.Configuration;
using Allabex.Core.Data.SqlTrace;

namespace Allabex.Core.Data
{
    /// <summary>
    /// Параметры подключения пользователя к базе данных и сведения о пользователе этой базы.
    /// </summary>
    public class ConnectionSettings
    {
        /// <summary>
        /// Имя пользователя базы данных.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Пароль пользователя базы данных.
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Тип сервера базы данных.
        /// </summary>
        public DataSourceTypes DataSourceType { get; set; }

        /// <summary>
        /// Имя базы данных.
        /// </summary>
        public string DataBase { get; set; }

        /// <summary>
        /// Адрес сервера базы данных (host или host:port).
        /// </summary>
        public string Server { get; set; }

        /// <summary>
        /// IP-адрес клиента, от имени которого выполняются запросы.
        /// </summary>
        public string UserHostAddress { get; set; }

        /// <summary>
        /// Пользователь — системный администратор базы.
        /// </summary>
        public bool UserIsSysAdmin { get; set; }

        /// <summary>
        /// Пользователь работает в расширенном режиме.
        /// </summary>
        public bool UserIsAdvanced { get; set; }

        /// <summary>
        /// Вид пользователя.
        /// </summary>
        public UserType UserType { get; set; }

        /// <summary>
        /// Главная база данных пользователя филиала.
        /// </summary>
        public string MasterDatabase { get; set; }

        /// <summary>
        /// Маска комплексов, доступных в базе данных.
        /// </summary>
        public long ComplexMask { get; set; }

        /// <summary>
        /// Идентификатор клиентского приложения, передаваемый серверу базы данных.
        /// </summary>
        public string ClientAppId { get; set; }

        /// <summary>
        /// Режим трассировки SQL подключения; null — запросы не трассируются.
        /// </summary>
        public SqlSniffMode SniffMode { get; set; }

        /// <summary>
        /// Создаёт независимую копию параметров подключения.
        /// </summary>
        public ConnectionSettings Clone()
        {
            return (ConnectionSettings)MemberwiseClone();
        }
    }
}
