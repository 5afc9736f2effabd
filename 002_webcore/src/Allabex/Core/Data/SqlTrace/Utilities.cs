using System.Text.RegularExpressions;

namespace Allabex.Core.Data.SqlTrace
{
    /// <summary>
    /// Вспомогательные функции трассировки SQL.
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// Наибольшая длина краткого описания запроса.
        /// </summary>
        public const int QUERY_SUMMARY_LENGTH = 100;

        private static readonly Regex Whitespace = new Regex(@"\s+", RegexOptions.Compiled);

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

            var summary = Whitespace.Replace(commandText, " ").Trim();
            return summary.Length <= QUERY_SUMMARY_LENGTH ? summary : summary.Substring(0, QUERY_SUMMARY_LENGTH - 3) + "...";
        }
    }
}
