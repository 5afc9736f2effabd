using System;

namespace Allabex.Core.Multithreading
{
    /// <summary>
    /// Регистрация обработчика фоновых задач платформы.
    /// </summary>
    public static class MTManager
    {
        /// <summary>
        /// Тип зарегистрированного обработчика фоновых задач.
        /// </summary>
        public static Type BackgroundHandlerType { get; private set; }

        public static void RegisterBGHandler<THandler>() where THandler : new()
        {
            BackgroundHandlerType = typeof(THandler);
        }
    }

    /// <summary>
    /// Обработчик фоновых задач на пуле потоков.
    /// </summary>
    public class TaskBasedBackgroundHandler
    {
    }
}
