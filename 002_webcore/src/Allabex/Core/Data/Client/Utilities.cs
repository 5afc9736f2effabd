using System;
using Allabex.Core.Configuration;

namespace Allabex.Core.Data.Client
{
    /// <summary>
    /// Преобразования значений для серверов баз данных разных типов и краткие описания запросов.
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

        /// <summary>
        /// Наибольшая длина краткого описания запроса (<see cref="GetQuerySummary"/>).
        /// </summary>
        public const int QUERY_SUMMARY_LENGTH = 100;

        /// <summary>
        /// Краткое описание запроса для списка: текст в одну строку (пробельные символы сжаты),
        /// не длиннее <see cref="QUERY_SUMMARY_LENGTH"/> символов, обрезанный текст оканчивается на "...".
        /// </summary>
        public static string GetQuerySummary(string commandText)
        {
            if (string.IsNullOrEmpty(commandText))
            {
                return commandText;
            }

            var summary = System.Text.RegularExpressions.Regex.Replace(commandText, @"\s+", " ").Trim();
            return summary.Length <= QUERY_SUMMARY_LENGTH ? summary : summary.Substring(0, QUERY_SUMMARY_LENGTH - 3) + "...";
        }
    }
}
