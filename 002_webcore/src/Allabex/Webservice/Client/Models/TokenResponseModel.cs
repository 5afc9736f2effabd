namespace Allabex.Webservice.Client.Models
{
    /// <summary>
    /// Ответ конечной точки токенов поставщика OpenID Connect.
    /// </summary>
    public class TokenResponseModel
    {
        /// <summary>
        /// Поставщик отказал в выдаче токенов.
        /// </summary>
        public bool IsError { get; set; }

        /// <summary>
        /// Токен доступа (JWT).
        /// </summary>
        public string AccessToken { get; set; }

        /// <summary>
        /// Токен личности (id_token).
        /// </summary>
        public string IdentityToken { get; set; }

        /// <summary>
        /// Токен обновления.
        /// </summary>
        public string RefreshToken { get; set; }
    }
}
