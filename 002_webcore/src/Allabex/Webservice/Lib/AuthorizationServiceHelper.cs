using System;
using System.Threading;
using System.Threading.Tasks;
using Allabex.AuthorizationService.StandIn;
using Allabex.Core.Configuration;
using Allabex.Core.DomainObjects.Adapters;
using Allabex.LoginAttemptFilter.Services;
using Newtonsoft.Json;

namespace Allabex.Webservice.Lib
{
    /// <summary>
    /// Клиент службы авторизации: вход через ЕСИА. Служба здесь — заглушка в памяти процесса
    /// (<see cref="AuthorizationServiceStandIn"/>).
    /// </summary>
    public static class AuthorizationServiceHelper
    {
        /// <summary>
        /// Запрашивает у службы авторизации вход через ЕСИА для базы данных и адреса возврата.
        /// </summary>
        /// <returns>JSON сведений <see cref="EsiaAuthInfo"/>, как его вернула служба.</returns>
        public static string GetEsiaAuthorizationUrl(string server, string database, string redirectUri)
        {
            return AuthorizationServiceStandIn.Instance.AuthorizeEsia(redirectUri);
        }

        /// <summary>
        /// Учётная запись, в которую входит пользователь: для ЕСИА — по коду обратного вызова.
        /// </summary>
        /// <param name="ipAddress">Адрес клиента.</param>
        /// <param name="login">Логин (вход по паролю).</param>
        /// <param name="password">Пароль (вход по паролю).</param>
        /// <param name="domain">Домен (вход через Active Directory).</param>
        /// <param name="certificate">Сертификат (вход по сертификату).</param>
        /// <param name="signature">Подпись (вход по сертификату).</param>
        /// <param name="code">Код обратного вызова ЕСИА.</param>
        /// <param name="dataSourceType">Тип сервера базы данных.</param>
        /// <param name="server">Сервер базы данных.</param>
        /// <param name="database">База данных.</param>
        /// <param name="authorizationType">Способ входа; служба здесь умеет только <see cref="AuthorizationType.ESIA"/>.</param>
        /// <param name="logoutCallbackUri">Адрес возврата после выхода.</param>
        /// <param name="authorizationManagerAdapter">Адаптер сопоставления учётных записей.</param>
        /// <param name="loginAttemptManager">Учёт попыток входа.</param>
        /// <param name="cancellationToken">Отмена.</param>
        /// <returns>Учётная запись, или null, если служба код не приняла.</returns>
        public static Task<AccountDescription> GetAccountDescriptionAsync(string ipAddress, string login, string password, string domain,
            string certificate, string signature, string code, DataSourceTypes dataSourceType, string server, string database,
            AuthorizationType authorizationType, string logoutCallbackUri, AuthorizationManagerAdapter authorizationManagerAdapter,
            ILoginAttemptManager loginAttemptManager, CancellationToken cancellationToken)
        {
            if (authorizationType != AuthorizationType.ESIA)
            {
                throw new NotSupportedException($"Служба авторизации не поддерживает вход {authorizationType}.");
            }

            cancellationToken.ThrowIfCancellationRequested();
            var answer = AuthorizationServiceStandIn.Instance.ExchangeEsiaCode(code);
            return Task.FromResult(string.IsNullOrEmpty(answer) ? null : JsonConvert.DeserializeObject<AccountDescription>(answer));
        }
    }
}
