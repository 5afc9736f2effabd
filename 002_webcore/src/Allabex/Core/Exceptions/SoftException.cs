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

        /// <summary>
        /// Ошибка с подробностями для разбора (<see cref="Details"/>).
        /// </summary>
        public SoftException(string message, string details) : base(message)
        {
            Details = details;
        }

        /// <summary>
        /// Подробности ошибки; null, если их нет.
        /// </summary>
        public string Details { get; }
    }
}
