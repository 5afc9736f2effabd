using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Allabex.Core.Configuration;
using Allabex.Core.Data;
using Npgsql;

namespace web_core.Tests.Data
{
    /// <summary>
    /// The PostgreSQL that .ci/run starts (WEB_CORE_TEST_DB, or web_core on 127.0.0.1), with db/*.sql loaded.
    /// </summary>
    internal static class TestDatabase
    {
        public const string DefaultConnectionString = "Host=127.0.0.1;Database=web_core;Username=web_core;Password=web_core";

        public static string ConnectionString => Environment.GetEnvironmentVariable("WEB_CORE_TEST_DB") ?? DefaultConnectionString;

        /// <summary>
        /// Loads Data/TestData.sql, the rows only the tests read, once a run before the first test.
        /// </summary>
        [ModuleInitializer]
        internal static void LoadTestData()
        {
            using (var connection = new NpgsqlConnection(ConnectionString))
            using (var command = new NpgsqlCommand(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "TestData.sql")), connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        public static ConnectionSettings CreateConnectionSettings()
        {
            var builder = new NpgsqlConnectionStringBuilder(ConnectionString);
            return new ConnectionSettings
            {
                DataSourceType = DataSourceTypes.PostgreSQL,
                Server = builder.Port == NpgsqlConnection.DefaultPort ? builder.Host : builder.Host + ":" + builder.Port,
                DataBase = builder.Database,
                UserName = builder.Username,
                Password = builder.Password
            };
        }

        /// <summary>
        /// Arguments that skip the licence check, with the given positional parameters.
        /// </summary>
        public static CommandArguments CreateArguments(params object[] arguments)
        {
            return new CommandArguments(CreateConnectionSettings(), LicensingMode.None) { Arguments = arguments };
        }

        /// <summary>
        /// Runs SQL on the test database as its user and returns the first value (null for NULL).
        /// </summary>
        public static async Task<object> ScalarAsync(string sql, params object[] parameters)
        {
            var settings = CreateConnectionSettings();
            var builder = new NpgsqlConnectionStringBuilder { Host = settings.Server, Database = settings.DataBase, Username = settings.UserName, Password = settings.Password };
            await using (var connection = new NpgsqlConnection(builder.ConnectionString))
            {
                await connection.OpenAsync();
                await using (var command = new NpgsqlCommand(sql, connection))
                {
                    foreach (var parameter in parameters)
                    {
                        command.Parameters.Add(new NpgsqlParameter { Value = parameter ?? DBNull.Value });
                    }

                    var result = await command.ExecuteScalarAsync();
                    return result is DBNull ? null : result;
                }
            }
        }
    }
}
