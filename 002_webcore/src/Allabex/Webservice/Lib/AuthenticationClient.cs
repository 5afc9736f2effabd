using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Allabex.Webservice.Client.Models;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Allabex.Webservice.Lib
{
    /// <summary>
    /// Клиент поставщика OpenID Connect; базовый адрес — Authority. Идентификатор и секрет клиента
    /// берутся из раздела настроек OpenIdConnect.
    /// </summary>
    public class AuthenticationClient
    {
        /// <summary>
        /// Документ обнаружения поставщика относительно Authority.
        /// </summary>
        private const string DISCOVERY_PATH = ".well-known/openid-configuration";

        private readonly HttpClient m_httpClient;
        private readonly OpenIdConnectOptions m_options;

        public AuthenticationClient(HttpClient httpClient, IOptions<OpenIdConnectOptions> options)
        {
            m_httpClient = httpClient;
            m_options = options.Value;
        }

        /// <summary>
        /// Получает новый набор токенов по токену обновления (grant_type=refresh_token) у конечной
        /// точки токенов, которую называет документ обнаружения поставщика.
        /// </summary>
        /// <param name="accessToken">Текущий токен доступа; для обмена он не нужен и не передаётся.</param>
        /// <param name="refreshToken">Токен обновления.</param>
        /// <returns>Новые токены; если поставщик не выдал нового токена обновления, остаётся прежний.
        /// Отказ поставщика — <see cref="TokenResponseModel.IsError"/>.</returns>
        public async Task<TokenResponseModel> RequestRefreshTokenAsync(string accessToken, string refreshToken)
        {
            var discovery = await GetJsonAsync(DISCOVERY_PATH);
            var tokenEndpoint = (string)discovery["token_endpoint"];
            if (string.IsNullOrEmpty(tokenEndpoint))
            {
                throw new InvalidOperationException("Поставщик OpenID Connect не назвал конечную точку токенов (token_endpoint).");
            }

            var form = new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = refreshToken,
                ["client_id"] = m_options.ClientId,
                ["client_secret"] = m_options.ClientSecret
            };
            using (var response = await m_httpClient.PostAsync(tokenEndpoint, new FormUrlEncodedContent(form)))
            {
                if (!response.IsSuccessStatusCode)
                {
                    return new TokenResponseModel { IsError = true };
                }

                var tokens = JObject.Parse(await response.Content.ReadAsStringAsync());
                return new TokenResponseModel
                {
                    AccessToken = (string)tokens["access_token"],
                    IdentityToken = (string)tokens["id_token"],
                    RefreshToken = (string)tokens["refresh_token"] ?? refreshToken
                };
            }
        }

        private async Task<JObject> GetJsonAsync(string requestUri)
        {
            using (var response = await m_httpClient.GetAsync(requestUri))
            {
                response.EnsureSuccessStatusCode();
                return JObject.Parse(await response.Content.ReadAsStringAsync());
            }
        }
    }
}
