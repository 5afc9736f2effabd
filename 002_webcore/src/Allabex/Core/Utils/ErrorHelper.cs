using System;
using Allabex.Core.Logging;

namespace Allabex.Core.Utils
{
    /// <summary>
    /// Запись ошибок, которые не прерывают операцию, в основной журнал программы.
    /// </summary>
    public static class ErrorHelper
    {
        /// <summary>
        /// Пишет сообщение об ошибке с исключением в основной журнал.
        /// </summary>
        public static void LogError(string message, Exception exception)
        {
            Loggers.Main.Error(message, exception);
        }
    }
}
