using System.Net.Http;

namespace Allabex.Webservice.Client
{
    /// <summary>
    /// Клиент поставщика OpenID Connect; базовый адрес — Authority.
    /// </summary>
    public class AuthenticationClient
    {
        private readonly HttpClient m_httpClient;

        public AuthenticationClient(HttpClient httpClient)
        {
            m_httpClient = httpClient;
        }
    }
}
