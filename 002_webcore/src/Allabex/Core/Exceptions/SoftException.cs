using System;

namespace Allabex.Core.Exceptions
{
    /// <summary>
    /// Ошибка, текст которой показывается пользователю как есть.
    /// </summary>
    public class SoftException : Exception
    {
        public SoftException(string message) : base(message)
        {
        }

        public SoftException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
