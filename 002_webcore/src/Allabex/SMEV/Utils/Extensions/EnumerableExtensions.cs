using System.Collections.Generic;

namespace Allabex.SMEV.Utils.Extensions
{
    /// <summary>
    /// Расширения последовательностей.
    /// </summary>
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Строки последовательности через разделитель.
        /// </summary>
        public static string Join(this IEnumerable<string> values, string separator)
        {
            return string.Join(separator, values);
        }
    }
}
