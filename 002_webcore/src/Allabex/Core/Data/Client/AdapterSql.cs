using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace Allabex.Core.Data.Client
{
    /// <summary>
    /// Запросы адаптеров с их собственными позиционными параметрами ($1, $2, ...): подключение и режим
    /// лицензирования берутся из аргументов вызова адаптера, а <see cref="CommandArguments.Arguments"/>
    /// вызова (параметры операции) в запрос не передаются.
    /// </summary>
    public static class AdapterSql
    {
        /// <summary>
        /// Аргументы с тем же подключением и режимом лицензирования и с указанными параметрами запроса.
        /// </summary>
        public static CommandArguments With(CommandArguments args, params object[] parameters)
        {
            if (args == null)
            {
                throw new ArgumentNullException(nameof(args));
            }

            return new CommandArguments(args.ConnectionSettings, args.LicensingMode) { Arguments = parameters };
        }

        /// <summary>
        /// Первый набор строк запроса, не связанный ни с каким DataSet (его можно добавить в свой).
        /// </summary>
        public static async Task<DataTable> TableAsync(CommandArguments args, string sql, CancellationToken cancellationToken, params object[] parameters)
        {
            var table = await DataProvider.GetDataTableAsync(With(args, parameters), CommandType.Text, sql, cancellationToken);
            table.DataSet?.Tables.Remove(table);
            return table;
        }

        /// <summary>
        /// Все наборы строк запроса.
        /// </summary>
        public static Task<DataSet> DataSetAsync(CommandArguments args, string sql, CancellationToken cancellationToken, params object[] parameters)
        {
            return DataProvider.GetDataSetAsync(With(args, parameters), CommandType.Text, sql, cancellationToken);
        }

        /// <summary>
        /// Первое значение первой строки запроса (null вместо DBNull).
        /// </summary>
        public static Task<object> ScalarAsync(CommandArguments args, string sql, CancellationToken cancellationToken, params object[] parameters)
        {
            return DataProvider.ExecuteScalarAsync(With(args, parameters), CommandType.Text, sql, cancellationToken);
        }

        /// <summary>
        /// Выполняет запрос без набора строк.
        /// </summary>
        /// <returns>Число затронутых строк.</returns>
        public static Task<int> ExecuteAsync(CommandArguments args, string sql, CancellationToken cancellationToken, params object[] parameters)
        {
            return DataProvider.ExecuteNonQueryAsync(With(args, parameters), CommandType.Text, sql, cancellationToken);
        }

        /// <summary>
        /// Выполняет действие в транзакции на одном подключении вызова: фиксирует её, если действие
        /// завершилось, и откатывает, если оно бросило исключение.
        /// </summary>
        public static async Task<T> InTransactionAsync<T>(CommandArguments args, Func<Session, Task<T>> action, CancellationToken cancellationToken)
        {
            var dataAccess = DataProvider.ResolveDataAccess(args);
            await using (var connection = await DataProvider.GetOpenConnectionAsync(args, cancellationToken))
            await using (var transaction = await connection.BeginTransactionAsync(cancellationToken))
            {
                var result = await action(new Session(dataAccess, connection, transaction, cancellationToken));
                await transaction.CommitAsync(cancellationToken);
                return result;
            }
        }

        /// <summary>
        /// Подключение и транзакция, в которых выполняются запросы <see cref="InTransactionAsync{T}"/>.
        /// </summary>
        public sealed class Session
        {
            private readonly IDataAccess m_dataAccess;
            private readonly DbConnection m_connection;
            private readonly DbTransaction m_transaction;
            private readonly CancellationToken m_cancellationToken;

            internal Session(IDataAccess dataAccess, DbConnection connection, DbTransaction transaction, CancellationToken cancellationToken)
            {
                m_dataAccess = dataAccess;
                m_connection = connection;
                m_transaction = transaction;
                m_cancellationToken = cancellationToken;
            }

            /// <summary>
            /// Выполняет запрос без набора строк.
            /// </summary>
            /// <returns>Число затронутых строк.</returns>
            public async Task<int> ExecuteAsync(string sql, params object[] parameters)
            {
                await using (var command = m_dataAccess.CreateCommand(m_connection, m_transaction, CommandType.Text, sql, parameters))
                {
                    return await command.ExecuteNonQueryAsync(m_cancellationToken);
                }
            }

            /// <summary>
            /// Первое значение первой строки запроса (null вместо DBNull).
            /// </summary>
            public async Task<object> ScalarAsync(string sql, params object[] parameters)
            {
                await using (var command = m_dataAccess.CreateCommand(m_connection, m_transaction, CommandType.Text, sql, parameters))
                {
                    var result = await command.ExecuteScalarAsync(m_cancellationToken);
                    return result is DBNull ? null : result;
                }
            }

            /// <summary>
            /// Первый столбец (целые числа) всех строк запроса.
            /// </summary>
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

            /// <summary>
            /// Первый набор строк запроса.
            /// </summary>
            public async Task<DataTable> TableAsync(string sql, params object[] parameters)
            {
                await using (var command = m_dataAccess.CreateCommand(m_connection, m_transaction, CommandType.Text, sql, parameters))
                await using (var reader = await command.ExecuteReaderAsync(m_cancellationToken))
                {
                    var table = new DataTable("Table");
                    table.Load(reader);
                    return table;
                }
            }
        }
    }
}
