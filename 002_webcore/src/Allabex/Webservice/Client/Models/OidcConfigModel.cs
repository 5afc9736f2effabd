namespace Allabex.Webservice.Client.Models
{
    /// <summary>
    /// Документ обнаружения поставщика OpenID Connect (.well-known/openid-configuration).
    /// </summary>
    public class OidcConfigModel
    {
        /// <summary>
        /// Конечная точка авторизации (authorization_endpoint); пустая — поставщик не принимает вход.
        /// </summary>
        public string AuthorizeEndpoint { get; set; }
    }
}
