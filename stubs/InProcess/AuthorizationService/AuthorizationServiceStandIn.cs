// Stand-in for the platform's authorization service (the server AuthorizationServiceHelper talks to)
// together with the state-services portal (ESIA) behind it. Neither can be had here: ESIA needs a
// registered system and GOST signing. What the callers in Allabex.Webservice.Lib use:
// - AuthorizeEsia(redirectUri) answers with the JSON of an ESIA sign-in request: the portal address
//   and a new state. The stand-in has no sign-in page; the person signs in at once, so the address
//   points straight back to redirectUri with a one-time code and the state.
// - ExchangeEsiaCode(code) answers with the JSON of the account the person maps to, once per issued
//   code; an unknown or used code gives null. Every code maps to the one stand-in person below.
// It runs in this process and keeps its codes in memory.
using System;
using System.Collections.Concurrent;
using Newtonsoft.Json;

namespace Allabex.AuthorizationService.StandIn
{
    /// <summary>
    /// Служба авторизации (часть ЕСИА) в памяти процесса.
    /// </summary>
    public sealed class AuthorizationServiceStandIn
    {
        /// <summary>
        /// Логин учётной записи базы данных, с которой сопоставлен пользователь ЕСИА заглушки.
        /// </summary>
        public const string ESIA_LOGIN = "esia_user";

        /// <summary>
        /// Имя пользователя ЕСИА заглушки.
        /// </summary>
        public const string ESIA_NAME = "Иванов Иван Иванович";

        private readonly ConcurrentDictionary<string, string> m_issuedCodes = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Единственный экземпляр службы.
        /// </summary>
        public static AuthorizationServiceStandIn Instance { get; } = new AuthorizationServiceStandIn();

        /// <summary>
        /// Запрос входа через ЕСИА: JSON {Url, State}.
        /// </summary>
        public string AuthorizeEsia(string redirectUri)
        {
            var state = Guid.NewGuid().ToString("N");
            var code = Guid.NewGuid().ToString("N");
            m_issuedCodes[code] = state;

            var separator = redirectUri != null && redirectUri.Contains('?') ? "&" : "?";
            var url = (redirectUri ?? string.Empty) + separator + "code=" + Uri.EscapeDataString(code) + "&state=" + Uri.EscapeDataString(state);
            return JsonConvert.SerializeObject(new { Url = url, State = state });
        }

        /// <summary>
        /// Обмен кода ЕСИА на учётную запись: JSON {Login, Name}, или null для неизвестного или уже
        /// использованного кода.
        /// </summary>
        public string ExchangeEsiaCode(string code)
        {
            if (string.IsNullOrEmpty(code) || !m_issuedCodes.TryRemove(code, out _))
            {
                return null;
            }

            return JsonConvert.SerializeObject(new { Login = ESIA_LOGIN, Name = ESIA_NAME });
        }
    }
}
