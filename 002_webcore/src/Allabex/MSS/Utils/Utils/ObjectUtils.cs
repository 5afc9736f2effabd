using Allabex.Core.Extensions;

namespace Allabex.MSS.Utils.Utils
{
    /// <summary>
    /// Преобразования значений.
    /// </summary>
    public static class ObjectUtils
    {
        /// <summary>
        /// Значение, приведённое к <typeparamref name="T"/>; null и DBNull дают значение по умолчанию.
        /// </summary>
        public static T To<T>(object value)
        {
            return value.To<T>();
        }
    }
}
