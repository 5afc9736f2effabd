namespace Allabex.Core.Data
{
    /// <summary>
    /// Результат сохранения: признак неудачи и сообщение.
    /// </summary>
    public class SaveResult
    {
        public SaveResult()
        {
        }

        public SaveResult(bool fail)
        {
            Fail = fail;
        }

        public SaveResult(bool fail, string message)
        {
            Fail = fail;
            Message = message;
        }

        /// <summary>
        /// Сохранение не выполнено.
        /// </summary>
        public bool Fail { get; set; }

        /// <summary>
        /// Сообщение клиенту.
        /// </summary>
        public string Message { get; set; }
    }
}
