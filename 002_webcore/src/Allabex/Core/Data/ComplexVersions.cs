using System;
using System.Collections.Concurrent;
using Allabex.Core.Data.Client;

namespace Allabex.Core.Data
{
    /// <summary>
    /// Версии комплекса в базе данных ("ГГ.ММ", функция dbo.complex_version()) и их сравнение.
    /// </summary>
    public static class ComplexVersions
    {
        /// <summary>
        /// Версия 21.02: фон рабочего стола хранится в базе данных.
        /// </summary>
        public static readonly Version V2102 = new Version(21, 2);

        private static readonly ConcurrentDictionary<string, Version> m_versions = new ConcurrentDictionary<string, Version>();

        /// <summary>
        /// Версия комплекса в базе данных источника (запоминается для сервера и базы).
        /// </summary>
        public static Version Get(DataSource dataSource)
        {
            var connection = dataSource.Connection;
            return m_versions.GetOrAdd(connection.Server + "/" + connection.DataBase, _ =>
            {
                var args = new CommandArguments(dataSource);
                var dataAccess = DataProvider.ResolveDataAccess(args);
                using (var dbConnection = dataAccess.GetOpenConnection(args))
                {
                    var text = Convert.ToString(dataAccess.ExecuteScalarFunction(args, dbConnection, "dbo.complex_version()"));
                    return Version.TryParse(text, out var version) ? version : new Version(0, 0);
                }
            });
        }

        /// <summary>
        /// Версия не ниже указанной.
        /// </summary>
        public static bool IsGreaterOrEqual(Version version, Version minimum)
        {
            return version != null && version >= minimum;
        }
    }
}
