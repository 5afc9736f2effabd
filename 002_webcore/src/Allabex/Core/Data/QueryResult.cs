namespace Allabex.Core.Data
{
    /// <summary>
    /// Результат запроса: код (0 — успех, -1 — ошибка, иначе маска доступа) и сообщение.
    /// Сообщения с префиксами #err#/#msg# клиент показывает как ошибку/сообщение.
    /// </summary>
    public class QueryResult
    {
        public QueryResult()
        {
        }

        public QueryResult(int result)
        {
            Result = result;
        }

        public QueryResult(int result, string message)
        {
            Result = result;
            Message = message;
        }

        /// <summary>
        /// Код результата.
        /// </summary>
        public int Result { get; set; }

        /// <summary>
        /// Сообщение клиенту.
        /// </summary>
        public string Message { get; set; }
    }
}
