using Allabex.Core.Configuration;
using Allabex.Core.DomainObjects.OutcomeIdentifiers;

namespace Allabex.Core.Data.SqlTrace
{
    /// <summary>
    /// Что трассируется: запросы клиентского приложения <see cref="ClientAppId"/> к базе данных
    /// <see cref="DatabaseName"/>.
    /// </summary>
    public class SqlTraceIdentifier : IOutcomeIdentifier
    {
        /// <summary>
        /// Тип сервера базы данных.
        /// </summary>
        public DataSourceTypes DataSourceType { get; set; }

        /// <summary>
        /// База данных, запросы к которой попадают в трассировку.
        /// </summary>
        public string DatabaseName { get; set; }

        /// <summary>
        /// Сервер базы данных.
        /// </summary>
        public string ServerName { get; set; }

        /// <summary>
        /// Пользователь базы данных трассируемого источника.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Идентификатор клиентского приложения, запросы которого попадают в трассировку.
        /// </summary>
        public string ClientAppId { get; set; }

        /// <summary>
        /// Трассировку смотрит удалённый клиент (веб-клиент), а не само приложение.
        /// </summary>
        public bool IsRemote { get; set; }
    }
}
