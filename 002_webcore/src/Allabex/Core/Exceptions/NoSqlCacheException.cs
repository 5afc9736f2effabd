/*
 * An exception type that adds no state of its own beyond the base Exception message.
 */
using System;

namespace Allabex.Core.Exceptions
{
    /// <summary>
    /// Недопустимая настройка nosql-кэша.
    /// </summary>
    public class NoSqlCacheException : Exception
    {
        /// <summary>
        /// No inner exception is stored, so the original cause is lost.
        /// </summary>
        public NoSqlCacheException(string message) : base(message)
        {
        }
    }
}
