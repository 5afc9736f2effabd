using System;

namespace Allabex.Core.Utils
{
    /// <summary>
    /// Общие проверки значений.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Истина для null, DBNull и пустой строки.
        /// </summary>
        public static bool IsDBNullOrEmpty(object value)
        {
            return value == null || value is DBNull || (value is string text && text.Length == 0);
        }
    }
}
