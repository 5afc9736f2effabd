using System;
using Allabex.Core.Configuration;

namespace Allabex.Core.Data.Client
{
    /// <summary>
    /// Преобразования значений для серверов баз данных разных типов.
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// Уникальный идентификатор в виде значения столбца: <see cref="Guid"/> для SQL Server
        /// (uniqueidentifier), строка для остальных серверов (в PostgreSQL идентификаторы хранятся в
        /// строковых столбцах).
        /// </summary>
        public static object ToUniqueIdentifier(Guid guid, DataSourceTypes dataSourceType)
        {
            return dataSourceType == DataSourceTypes.MsSql ? guid : guid.ToString();
        }
    }
}
