/*
 * Opens PostgreSQL connections for a call and builds commands on them. Both open methods check the
 * call's license first, build a connection string from its ConnectionSettings and open it; if
 * opening fails, the connection is disposed, so the caller only ever owns an opened connection.
 * CreateCommand binds values as unnamed parameters in order, which the SQL reads as $1, $2, and so
 * on. The class holds no state, so one shared Instance serves every call.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Licensing;
using Npgsql;

namespace Allabex.Core.Data.Client
{
    /// <summary>
    /// Доступ к PostgreSQL через Npgsql: на каждый вызов — новое подключение из пула Npgsql.
    /// </summary>
    public class NpgsqlDataAccess : IDataAccess
    {
        /// <summary>
        /// Единственный экземпляр: состояния не хранит.
        /// </summary>
        public static readonly NpgsqlDataAccess Instance = new NpgsqlDataAccess();

        /// <inheritdoc />
        public DbConnection GetOpenConnection(CommandArguments args)
        {
            // Blocks on the async license check; GetAwaiter().GetResult() rethrows its original
            // exception rather than an AggregateException, and this check cannot be cancelled.
            LicenseVerifier.VerifyAsync(args, CancellationToken.None).GetAwaiter().GetResult();

            var connection = new NpgsqlConnection(BuildConnectionString(args.ConnectionSettings));
            try
            {
                connection.Open();
            }
            catch
            {
                // Disposes the connection that failed to open, then rethrows the original
                // exception.
                connection.Dispose();
                throw;
            }

            return connection;
        }

        /// <inheritdoc />
        public async Task<DbConnection> GetOpenConnectionAsync(CommandArguments args, CancellationToken cancellationToken)
        {
            await LicenseVerifier.VerifyAsync(args, cancellationToken);

            var connection = new NpgsqlConnection(BuildConnectionString(args.ConnectionSettings));
            try
            {
                await connection.OpenAsync(cancellationToken);
            }
            catch
            {
                await connection.DisposeAsync();
                throw;
            }

            return connection;
        }

        /// <inheritdoc />
        public DbCommand CreateCommand(DbConnection connection, DbTransaction transaction, CommandType commandType, string commandText, object[] parameters)
        {
            // The casts accept only Npgsql objects or a null transaction; any other connection or
            // transaction type throws InvalidCastException.
            var command = new NpgsqlCommand(commandText, (NpgsqlConnection)connection, (NpgsqlTransaction)transaction)
            {
                CommandType = commandType
            };

            if (parameters != null)
            {
                foreach (var value in parameters)
                {
                    // A null value is sent as DBNull.Value, so it arrives as SQL NULL; for
                    // example, {5, null} binds $1 = 5 and $2 = NULL.
                    command.Parameters.Add(new NpgsqlParameter { Value = value ?? DBNull.Value });
                }
            }

            return command;
        }

        /// <inheritdoc />
        public object ExecuteScalarFunction(CommandArguments args, DbConnection connection, string functionCall)
        {
            using (var command = CreateCommand(connection, null, CommandType.Text, "SELECT " + functionCall, null))
            {
                var result = command.ExecuteScalar();
                // Returns null instead of DBNull, like the other scalar helpers.
                return result is DBNull ? null : result;
            }
        }

        /// <summary>
        /// Строка подключения Npgsql из параметров подключения пользователя.
        /// </summary>
        private static string BuildConnectionString(ConnectionSettings settings)
        {
            var builder = new NpgsqlConnectionStringBuilder
            {
                Host = settings.Server,
                Database = settings.DataBase,
                Username = settings.UserName,
                Password = settings.Password
            };

            // ApplicationName is set only for a non-empty ClientAppId; otherwise the builder's
            // default is kept.
            if (!string.IsNullOrEmpty(settings.ClientAppId))
            {
                builder.ApplicationName = settings.ClientAppId;
            }

            return builder.ConnectionString;
        }
    }
}
