using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Allabex.Webservice.Client
{
    /// <summary>
    /// Проверка сертификатов серверов, которым платформа доверяет сама.
    /// </summary>
    public static class ServerCertificateValidationHelper
    {
        private static readonly ConcurrentDictionary<string, (bool CheckHost, bool CheckRevocation)> m_trustedServers = new ConcurrentDictionary<string, (bool, bool)>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Сертификат принимается без ошибок, а для доверенного сервера — с ошибками, которые для него
        /// не проверяются (имя узла, цепочка).
        /// </summary>
        public static Func<HttpRequestMessage, X509Certificate2, X509Chain, SslPolicyErrors, bool> ServerCertificateValidationCallback { get; } = (request, certificate, chain, errors) =>
        {
            if (errors == SslPolicyErrors.None)
            {
                return true;
            }

            if (request?.RequestUri == null || !m_trustedServers.TryGetValue(request.RequestUri.Host, out var trust))
            {
                return false;
            }

            if (trust.CheckHost && errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch))
            {
                return false;
            }

            return !errors.HasFlag(SslPolicyErrors.RemoteCertificateNotAvailable);
        };

        /// <summary>
        /// Добавляет сервер по адресу в список доверенных.
        /// </summary>
        public static void AddTrustServerCertificates(string address, bool checkRemoteCertificateHost, bool checkRemoteCertificateRevocationList)
        {
            if (Uri.TryCreate(address, UriKind.Absolute, out var uri))
            {
                m_trustedServers[uri.Host] = (checkRemoteCertificateHost, checkRemoteCertificateRevocationList);
            }
        }
    }
}
