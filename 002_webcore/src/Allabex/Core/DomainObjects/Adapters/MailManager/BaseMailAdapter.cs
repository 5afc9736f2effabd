using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.DomainObjects.Abstract.Adapters;
using Allabex.Core.DomainObjects.MailManager;

namespace Allabex.Core.DomainObjects.Adapters.MailManager
{
    /// <summary>
    /// Общая часть адаптеров внутренней почты (таблицы dbo.mail_*). Участники переписки — пользователи
    /// базы данных, идентификатор участника — dbo.user_id(логин); текущий участник — пользователь
    /// подключения.
    /// </summary>
    public class BaseMailAdapter : IAdapter
    {
        /// <summary>
        /// Идентификатор пользователя подключения в тексте SQL.
        /// </summary>
        protected const string CURRENT_UID = "dbo.user_id(current_user::text)";

        private const string SendToFilterSql =
            "SELECT oid::integer AS id, rolname::text AS name, false AS is_group FROM pg_catalog.pg_roles " +
            "WHERE rolcanlogin AND ($1::integer IS NULL OR oid::integer = $1::integer) " +
            "UNION ALL " +
            "SELECT -id, name::text, true FROM dbo.mail_group WHERE $1::integer IS NULL " +
            "ORDER BY 3, 2";

        /// <summary>
        /// Получатели, которых можно выбрать: участники и группы (группы — с отрицательным
        /// идентификатором). Arguments[0] — идентификатор участника: тогда только он.
        /// </summary>
        public async Task<List<MailParticipant>> LoadSendToFilterAsync(CommandArguments args, CancellationToken cancellationToken = default)
        {
            var uid = args.Arguments != null && args.Arguments.Length > 0 ? args.Arguments[0] : null;
            var table = await DataProvider.GetDataTableAsync(With(args, uid), CommandType.Text, SendToFilterSql, cancellationToken);
            var result = new List<MailParticipant>();
            foreach (DataRow row in table.Rows)
            {
                result.Add(new MailParticipant
                {
                    Id = Convert.ToInt32(row["id"]),
                    Name = row["name"] as string,
                    IsGroup = (bool)row["is_group"]
                });
            }

            return result;
        }

        /// <summary>
        /// Аргументы того же подключения и режима лицензирования с другими параметрами.
        /// </summary>
        protected static CommandArguments With(CommandArguments args, params object[] parameters)
        {
            if (args == null)
            {
                throw new ArgumentNullException(nameof(args));
            }

            return new CommandArguments(args.ConnectionSettings, args.LicensingMode) { Arguments = parameters };
        }

        /// <summary>
        /// Выполняет работу в транзакции на своём подключении; при ошибке транзакция откатывается.
        /// </summary>
        protected static async Task<T> InTransactionAsync<T>(CommandArguments args, Func<MailCommands, Task<T>> work, CancellationToken cancellationToken)
        {
            var dataAccess = DataProvider.ResolveDataAccess(args);
            await using (var connection = await DataProvider.GetOpenConnectionAsync(args, cancellationToken))
            await using (var transaction = await connection.BeginTransactionAsync(cancellationToken))
            {
                var result = await work(new MailCommands(dataAccess, connection, transaction, cancellationToken));
                await transaction.CommitAsync(cancellationToken);
                return result;
            }
        }

        /// <summary>
        /// Команды на подключении и в транзакции одной операции.
        /// </summary>
        protected sealed class MailCommands
        {
            private readonly IDataAccess m_dataAccess;
            private readonly DbConnection m_connection;
            private readonly DbTransaction m_transaction;
            private readonly CancellationToken m_cancellationToken;

            public MailCommands(IDataAccess dataAccess, DbConnection connection, DbTransaction transaction, CancellationToken cancellationToken)
            {
                m_dataAccess = dataAccess;
                m_connection = connection;
                m_transaction = transaction;
                m_cancellationToken = cancellationToken;
            }

            public async Task<object> ScalarAsync(string sql, params object[] parameters)
            {
                await using (var command = m_dataAccess.CreateCommand(m_connection, m_transaction, CommandType.Text, sql, parameters))
                {
                    var value = await command.ExecuteScalarAsync(m_cancellationToken);
                    return value is DBNull ? null : value;
                }
            }

            public async Task<int> ExecuteAsync(string sql, params object[] parameters)
            {
                await using (var command = m_dataAccess.CreateCommand(m_connection, m_transaction, CommandType.Text, sql, parameters))
                {
                    return await command.ExecuteNonQueryAsync(m_cancellationToken);
                }
            }

            public async Task<List<int>> IdsAsync(string sql, params object[] parameters)
            {
                var ids = new List<int>();
                await using (var command = m_dataAccess.CreateCommand(m_connection, m_transaction, CommandType.Text, sql, parameters))
                await using (var reader = await command.ExecuteReaderAsync(m_cancellationToken))
                {
                    while (await reader.ReadAsync(m_cancellationToken))
                    {
                        ids.Add(reader.GetInt32(0));
                    }
                }

                return ids;
            }
        }
    }
}
