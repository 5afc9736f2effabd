using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Allabex.Webservice.Client
{
    /// <summary>
    /// HTTP-клиент веб-службы с базовым адресом: пути запросов задаются относительно него ("/GetSettings").
    /// </summary>
    public class WebHttpClient : IDisposable
    {
        private readonly HttpClient m_client;
        private readonly string m_baseUrl;

        public WebHttpClient(string baseUrl)
        {
            m_baseUrl = (baseUrl ?? throw new ArgumentNullException(nameof(baseUrl))).TrimEnd('/');
            m_client = new HttpClient();
        }

        /// <summary>
        /// POST по пути относительно базового адреса.
        /// </summary>
        public Task<HttpResponseMessage> PostAsync(string path, HttpContent content, CancellationToken cancellationToken = default)
        {
            return m_client.PostAsync(m_baseUrl + "/" + (path ?? string.Empty).TrimStart('/'), content, cancellationToken);
        }

        public void Dispose()
        {
            m_client.Dispose();
        }
    }
}
