namespace web_core.Models
{
    /// <summary>
    /// Ответ с данными для клиентского хранилища: признак успеха, данные и сообщение об ошибке.
    /// </summary>
    /// <typeparam name="T">Тип данных.</typeparam>
    /// <typeparam name="TE">Тип сообщения.</typeparam>
    public interface IProxyStoreResponse<T, TE>
    {
        /// <summary>
        /// Запрос выполнен успешно.
        /// </summary>
        bool success { get; set; }

        /// <summary>
        /// Данные ответа.
        /// </summary>
        T data { get; set; }

        /// <summary>
        /// Сообщение об ошибке.
        /// </summary>
        TE message { get; set; }
    }
}
