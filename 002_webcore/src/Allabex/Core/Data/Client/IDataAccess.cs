using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace Allabex.Core.Data.Client
{
    /// <summary>
    /// Доступ к серверу базы данных определённого типа (см. <see cref="DataProvider.ResolveDataAccess"/>).
    /// </summary>
    public interface IDataAccess
    {
        /// <summary>
        /// Проверяет лицензию вызова и открывает новое подключение по его параметрам.
        /// </summary>
        DbConnection GetOpenConnection(CommandArguments args);

        /// <summary>
        /// Проверяет лицензию вызова и открывает новое подключение по его параметрам.
        /// </summary>
        Task<DbConnection> GetOpenConnectionAsync(CommandArguments args, CancellationToken cancellationToken);

        /// <summary>
        /// Создаёт команду на подключении; значения <paramref name="parameters"/> передаются
        /// позиционными параметрами ($1, $2, ...), null — как NULL.
        /// </summary>
        DbCommand CreateCommand(DbConnection connection, DbTransaction transaction, CommandType commandType, string commandText, object[] parameters);

        /// <summary>
        /// Возвращает значение скалярной функции: выполняет "SELECT <paramref name="functionCall"/>".
        /// </summary>
        object ExecuteScalarFunction(CommandArguments args, DbConnection connection, string functionCall);
    }
}
