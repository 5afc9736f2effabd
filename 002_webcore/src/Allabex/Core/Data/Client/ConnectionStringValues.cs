using Allabex.Core.Configuration;

namespace Allabex.Core.Data.Client
{
    /// <summary>
    /// Строка подключения и тип сервера, извлечённые из настройки подключения.
    /// </summary>
    public class ConnectionStringValues
    {
        /// <summary>
        /// Строка подключения для провайдера (без ключа DataSourceType).
        /// </summary>
        public string ConnectionString { get; set; }

        /// <summary>
        /// Тип сервера базы данных.
        /// </summary>
        public DataSourceTypes DataSourceType { get; set; }
    }
}
