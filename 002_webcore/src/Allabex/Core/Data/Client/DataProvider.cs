using System;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Configuration;
using Allabex.Core.Data.Client.Cancellable;
using Allabex.Core.Data.SqlTrace;
using Allabex.Core.Exceptions;

namespace Allabex.Core.Data.Client
{
    /// <summary>
    /// Клиент базы данных, через который адаптеры выполняют команды. Каждый вызов с
    /// <see cref="CommandArguments"/> открывает своё подключение (после проверки лицензии по
    /// <see cref="CommandArguments.LicensingMode"/>) и закрывает его по завершении. Ошибки сервера
    /// передаются как есть (<see cref="Npgsql.NpgsqlException"/>), а отмена через токен —
    /// как <see cref="CancelDbCommandException"/>. О выполненных командах подключений с включённой
    /// трассировкой сообщается <see cref="QueryResultSniffer"/>.
    /// </summary>
    public static class DataProvider
    {
        private const string DataSourceTypeKey = "DataSourceType";

        /// <summary>
        /// Разбирает настройку подключения вида "DataSourceType=PostgreSQL;Host=...;Database=...".
        /// Ключ DataSourceType задаёт тип сервера и в строку подключения не попадает; без него тип
        /// определяется по ключу Host (PostgreSQL), иначе считается MsSql.
        /// </summary>
        /// <returns>null, если настройка пуста.</returns>
        public static ConnectionStringValues ExtractValues(string connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                return null;
            }

            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            DataSourceTypes dataSourceType;

            if (builder.TryGetValue(DataSourceTypeKey, out var typeValue))
            {
                if (!Enum.TryParse(Convert.ToString(typeValue), true, out dataSourceType))
                {
                    throw new ArgumentException($"Неизвестный тип сервера базы данных '{typeValue}'.", nameof(connectionString));
                }

                builder.Remove(DataSourceTypeKey);
            }
            else
            {
                dataSourceType = builder.ContainsKey("Host") ? DataSourceTypes.PostgreSQL : DataSourceTypes.MsSql;
            }

            return new ConnectionStringValues
            {
                ConnectionString = builder.ConnectionString,
                DataSourceType = dataSourceType
            };
        }

        /// <summary>
        /// Требует ли сервер данного типа пароль при входе.
        /// </summary>
        public static bool IsRequiredPassword(DataSourceTypes dataSourceType)
        {
            return dataSourceType == DataSourceTypes.MsSql || dataSourceType == DataSourceTypes.PostgreSQL;
        }

        /// <summary>
        /// Доступ к серверу по типу источника данных вызова. Работает только PostgreSQL.
        /// </summary>
        /// <exception cref="SoftException">Тип сервера не поддерживается.</exception>
        public static IDataAccess ResolveDataAccess(CommandArguments args)
        {
            if (args == null)
            {
                throw new ArgumentNullException(nameof(args));
            }

            var dataSourceType = args.ConnectionSettings.DataSourceType;
            if (dataSourceType == DataSourceTypes.PostgreSQL)
            {
                return NpgsqlDataAccess.Instance;
            }

            throw new SoftException($"Тип сервера базы данных {dataSourceType} не поддерживается: доступен только PostgreSQL.");
        }

        /// <summary>
        /// Проверяет лицензию вызова и открывает новое подключение; закрывает его вызывающий.
        /// </summary>
        public static async Task<DbConnection> GetOpenConnectionAsync(CommandArguments args, CancellationToken cancellationToken = default)
        {
            try
            {
                return await ResolveDataAccess(args).GetOpenConnectionAsync(args, cancellationToken);
            }
            catch (OperationCanceledException ex) when (cancellationToken.IsCancellationRequested)
            {
                throw new CancelDbCommandException(ex);
            }
        }

        /// <summary>
        /// Выполняет текст команды на открытом подключении (без параметров).
        /// </summary>
        /// <returns>Число затронутых строк.</returns>
        public static int ExecuteNonQuery(CommandArguments args, DbConnection connection, CommandType commandType, string commandText)
        {
            using (var command = ResolveDataAccess(args).CreateCommand(connection, null, commandType, commandText, null))
            {
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Выполняет текст команды на открытом подключении (без параметров), в транзакции, если она задана.
        /// </summary>
        /// <returns>Число затронутых строк.</returns>
        public static async Task<int> ExecuteNonQueryAsync(CommandArguments args, DbConnection connection, DbTransaction transaction,
            CommandType commandType, string commandText, CancellationToken cancellationToken = default)
        {
            var caller = QueryResultSniffer.GetCaller(args.ConnectionSettings);
            await using (var command = ResolveDataAccess(args).CreateCommand(connection, transaction, commandType, commandText, null))
            {
                var beginUtcTime = DateTime.UtcNow;
                try
                {
                    var result = await command.ExecuteNonQueryAsync(cancellationToken);
                    QueryResultSniffer.OnQueryExecuted(args.ConnectionSettings, command, beginUtcTime, null, null, caller);
                    return result;
                }
                catch (OperationCanceledException ex) when (cancellationToken.IsCancellationRequested)
                {
                    QueryResultSniffer.OnQueryExecuted(args.ConnectionSettings, command, beginUtcTime, null, ex, caller);
                    throw new CancelDbCommandException(ex);
                }
                catch (Exception ex)
                {
                    QueryResultSniffer.OnQueryExecuted(args.ConnectionSettings, command, beginUtcTime, null, ex, caller);
                    throw;
                }
            }
        }

        /// <summary>
        /// Выполняет команду на своём подключении; позиционные параметры — <see cref="CommandArguments.Arguments"/>.
        /// </summary>
        /// <returns>Число затронутых строк.</returns>
        public static Task<int> ExecuteNonQueryAsync(CommandArguments args, CommandType commandType, string commandText,
            CancellationToken cancellationToken = default)
        {
            return RunAsync(args, commandType, commandText, command => command.ExecuteNonQueryAsync(cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Выполняет команду на своём подключении и возвращает первое значение первой строки
        /// (null вместо DBNull); позиционные параметры — <see cref="CommandArguments.Arguments"/>.
        /// </summary>
        public static Task<object> ExecuteScalarAsync(CommandArguments args, CommandType commandType, string commandText,
            CancellationToken cancellationToken = default)
        {
            return RunAsync(args, commandType, commandText, async command =>
            {
                var result = await command.ExecuteScalarAsync(cancellationToken);
                return result is DBNull ? null : result;
            }, cancellationToken);
        }

        /// <summary>
        /// Выполняет команду на своём подключении и возвращает все её наборы строк (таблицы
        /// Table, Table1, ...); позиционные параметры — <see cref="CommandArguments.Arguments"/>.
        /// </summary>
        public static Task<DataSet> GetDataSetAsync(CommandArguments args, CommandType commandType, string commandText,
            CancellationToken cancellationToken = default)
        {
            return RunAsync(args, commandType, commandText, async command =>
            {
                await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
                {
                    return await ReadDataSetAsync(reader, cancellationToken);
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Как <see cref="GetDataSetAsync"/>, но возвращает первый набор строк (пустую таблицу, если наборов нет).
        /// </summary>
        public static async Task<DataTable> GetDataTableAsync(CommandArguments args, CommandType commandType, string commandText,
            CancellationToken cancellationToken = default)
        {
            var dataSet = await GetDataSetAsync(args, commandType, commandText, cancellationToken);
            return dataSet.Tables.Count > 0 ? dataSet.Tables[0] : new DataTable("Table");
        }

        /// <summary>
        /// Открывает подключение вызова, выполняет на нём команду и закрывает его; отмену через
        /// токен передаёт как <see cref="CancelDbCommandException"/>.
        /// </summary>
        private static async Task<T> RunAsync<T>(CommandArguments args, CommandType commandType, string commandText,
            Func<DbCommand, Task<T>> execute, CancellationToken cancellationToken)
        {
            // The caller is found before the first await, while its frame is still on the stack.
            var caller = QueryResultSniffer.GetCaller(args.ConnectionSettings);
            var dataAccess = ResolveDataAccess(args);
            try
            {
                await using (var connection = await dataAccess.GetOpenConnectionAsync(args, cancellationToken))
                await using (var command = dataAccess.CreateCommand(connection, null, commandType, commandText, args.Arguments))
                {
                    var beginUtcTime = DateTime.UtcNow;
                    try
                    {
                        var result = await execute(command);
                        QueryResultSniffer.OnQueryExecuted(args.ConnectionSettings, command, beginUtcTime, result as DataSet, null, caller);
                        return result;
                    }
                    catch (Exception ex)
                    {
                        QueryResultSniffer.OnQueryExecuted(args.ConnectionSettings, command, beginUtcTime, null, ex, caller);
                        throw;
                    }
                }
            }
            catch (OperationCanceledException ex) when (cancellationToken.IsCancellationRequested)
            {
                throw new CancelDbCommandException(ex);
            }
        }

        /// <summary>
        /// Читает все наборы строк; команды без набора строк пропускаются. Повторяющиеся имена
        /// столбцов получают числовой суффикс (name, name1, ...).
        /// </summary>
        private static async Task<DataSet> ReadDataSetAsync(DbDataReader reader, CancellationToken cancellationToken)
        {
            var dataSet = new DataSet();
            do
            {
                if (reader.FieldCount == 0)
                {
                    continue;
                }

                var table = new DataTable(dataSet.Tables.Count == 0 ? "Table" : "Table" + dataSet.Tables.Count);
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    var name = reader.GetName(i);
                    var uniqueName = name;
                    for (var suffix = 1; table.Columns.Contains(uniqueName); suffix++)
                    {
                        uniqueName = name + suffix;
                    }

                    table.Columns.Add(uniqueName, reader.GetFieldType(i));
                }

                var values = new object[reader.FieldCount];
                while (await reader.ReadAsync(cancellationToken))
                {
                    reader.GetValues(values);
                    table.Rows.Add(values);
                }

                dataSet.Tables.Add(table);
            }
            while (await reader.NextResultAsync(cancellationToken));

            return dataSet;
        }
    }
}
