using System;

namespace web_core.Models.Core
{
    /// <summary>
    /// Сведения о длительной задаче, которые получает клиент.
    /// </summary>
    public class LongTaskInfo
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();

        public string Description { get; set; }

        public string Progress { get; set; }

        /// <summary>
        /// Клиент опрашивает ход задачи сам, ход сохраняется в сессии.
        /// </summary>
        public bool Polling { get; set; }

        /// <summary>
        /// Ошибка, на которой задача остановилась.
        /// </summary>
        public ErrorInfo ErrorInfo { get; set; }

        /// <summary>
        /// Результат задачи для клиента.
        /// </summary>
        public object Result { get; set; }

        /// <summary>
        /// Задача выполнена.
        /// </summary>
        public bool Completed { get; set; }

        /// <summary>
        /// Задача прервана (отменена или завершилась без результата).
        /// </summary>
        public bool Canceled { get; set; }
    }
}
