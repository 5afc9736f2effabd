namespace Allabex.Webservice.Lib
{
    /// <summary>
    /// Сведения для входа через ЕСИА, выданные службой авторизации: адрес страницы входа и
    /// значение state, по которому принимается обратный вызов.
    /// </summary>
    public class EsiaAuthInfo
    {
        /// <summary>
        /// Адрес, на который направляется браузер пользователя для входа.
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Значение state запроса входа; возвращается в обратном вызове вместе с кодом.
        /// </summary>
        public string State { get; set; }
    }
}
