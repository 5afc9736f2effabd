using System;
using System.Globalization;

namespace Allabex.Core.Extensions
{
    /// <summary>
    /// Преобразования значений (например, полей строк данных).
    /// </summary>
    public static class ObjectExtensions
    {
        /// <summary>
        /// Значение, приведённое к <typeparamref name="T"/>; null и DBNull дают значение по умолчанию, пустая строка
        /// для числа или даты — тоже.
        /// </summary>
        public static T To<T>(this object value)
        {
            if (value == null || value is DBNull)
            {
                return default;
            }

            if (value is T typed)
            {
                return typed;
            }

            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (type == typeof(string))
            {
                return (T)(object)Convert.ToString(value, CultureInfo.InvariantCulture);
            }

            if (value is string text && string.IsNullOrWhiteSpace(text))
            {
                return default;
            }

            if (type.IsEnum)
            {
                return (T)(value is string name ? Enum.Parse(type, name, true) : Enum.ToObject(type, value));
            }

            return (T)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
