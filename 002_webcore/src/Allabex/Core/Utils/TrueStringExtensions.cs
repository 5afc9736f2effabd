using System;

namespace Allabex.Core.Utils
{
    /// <summary>
    /// Разбор логических значений, пришедших строкой (параметры объектов, настройки).
    /// </summary>
    public static class TrueStringExtensions
    {
        private static readonly string[] m_trueValues = { "1", "true", "yes", "y", "on", "да" };

        /// <summary>
        /// Истина для "1", "true", "yes", "y", "on", "да" (без учёта регистра и пробелов по краям).
        /// </summary>
        public static bool IsTrueString(this string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            var trimmed = value.Trim();
            return Array.Exists(m_trueValues, item => string.Equals(item, trimmed, StringComparison.OrdinalIgnoreCase));
        }
    }
}
