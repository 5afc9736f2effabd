namespace Allabex.Core.Utils
{
    /// <summary>
    /// Действия над строками.
    /// </summary>
    public static class StringHelper
    {
        /// <summary>
        /// Строка в виде строкового литерала SQL: в одинарных кавычках, кавычки внутри удвоены;
        /// null — NULL.
        /// </summary>
        public static string ToDBAwareString(string value)
        {
            return value == null ? "NULL" : "'" + value.Replace("'", "''") + "'";
        }
    }
}
