namespace Allabex.Core.Multithreading
{
    /// <summary>
    /// Регистрация обработчика фоновых задач платформы.
    /// </summary>
    public static class MTManager
    {
        public static void RegisterBGHandler<THandler>() where THandler : new()
        {
        }
    }

    /// <summary>
    /// Обработчик фоновых задач на пуле потоков.
    /// </summary>
    public class TaskBasedBackgroundHandler
    {
    }
}
