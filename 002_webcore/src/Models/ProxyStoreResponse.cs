namespace web_core.Models
{
    /// <summary>
    /// Обертка стандартного ответа для больших типов данных, репрезентующих табличные результаты от метаданных, когда чужеродное приложение должно четко понять что это табличный результат
    /// содержит статус обратки запроса с сервера и альтернативные сообщения в случае возникновения ошибки.
    /// </summary>
    public class ProxyStoreResponse<T, TE> : IProxyStoreResponse<T, TE>
    {
        /// <summary>
        /// Success wrapper: message stays at its default.
        /// </summary>
        public static ProxyStoreResponse<T, TE> CreateSuccessResponse(T data)
        {
            return new ProxyStoreResponse<T, TE>()
            {
                data = data,
                success = true
            };
        }

        /// <summary>
        /// Error wrapper: data stays at its default and success is false.
        /// </summary>
        public static ProxyStoreResponse<T, TE> CreateErrorResponse(TE message)
        {
            return new ProxyStoreResponse<T, TE>()
            {
                message = message,
                success = false
            };
        }

        /// <summary>
        /// Defaults to true, so an object built directly without a factory reads as successful.
        /// </summary>
        public bool success { get; set; } = true;

        private T _data = default(T);
        public T data
        {
            get
            {
                return _data;
            }
            set
            {
                _data = value;
            }
        }

        private TE _message = default(TE);
        public TE message
        {
            get
            {
                return _message;
            }
            set
            {
                _message = value;
            }
        }
    }
}
