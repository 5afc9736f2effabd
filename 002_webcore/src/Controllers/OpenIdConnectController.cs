/*
 * Handles OpenID Connect login for the web app. SignIn sends the browser to the provider, and
 * TokenAuth turns the authenticated principal's access token into a local UserSession with a
 * database connection. CheckToken and RefreshTokens keep that token alive, and SignOut drops both
 * the local cookie and the provider session. Tokens live in the cookie authentication ticket:
 * GetTokenAsync reads them and SignInAsync rewrites them. Their expiry is copied into the
 * UserSession through SetAccessTokenValidTo. Every expiry check converts the JWT exp claim to UTC
 * and compares it with DateTime.UtcNow.
 */
using Allabex.Core.SerilogProvider;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core;
using Allabex.Core.Logger;
using Allabex.Meta.Service;
using Allabex.Core.Exceptions;
using Allabex.Meta.Service.ListCache.Models;
using Allabex.Webservice.Lib.Models;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using Allabex.Webservice.Lib;
using Allabex.Core.DomainModels;
using Allabex.Core.Configuration;
using Allabex.Core.DomainModels.Abstract;

namespace web_core.Controllers
{
    public class OpenIdConnectController : BaseController<OpenIdConnectController>
    {
        /// <summary>
        /// GetTokenStatus decides these values. NotUse means there is no principal.
        /// NotAuthenticated means OpenID Connect is not configured, there is no session, or the
        /// identity is anonymous. NeedRefresh means fewer than five minutes are left, Expired means
        /// exp has passed, and Authenticated covers every other case, including a missing exp.
        /// </summary>
        enum TokenStatus
        {
            NotUse,
            NotAuthenticated,
            Authenticated,
            NeedRefresh,
            Expired
        }

        #region Конструкторы

        /// <inheritdoc />
        public OpenIdConnectController(ILogger<OpenIdConnectController> logger, IUserSessionStorage userSessionStorage,
            ListCacheModel listCacheModel, AuthenticationClient authenticationClient,
            ModelProvider<ProjectClassModel> modelProviderProjectClass, ModelProvider<ActivationModel> modelProviderActivation)
            : base(logger, userSessionStorage)
        {
            #region Валидация конструктора
            // Without a configured OpenID Connect user name the controller cannot be constructed,
            // so no action here can run without that setting.
            if (string.IsNullOrEmpty(SystemSettings.Config.UserName)) throw new SoftException("Аутентификация по OpenID Connect не доступна");
            #endregion

            m_listCacheModel = listCacheModel;
            m_authenticationClient = authenticationClient;
            m_modelProviderProjectClass = modelProviderProjectClass;
            m_modelProviderActivation = modelProviderActivation;
        }

        #endregion

        #region Свойства и Функции

        private readonly ListCacheModel m_listCacheModel;
        private readonly AuthenticationClient m_authenticationClient;
        private readonly ModelProvider<ProjectClassModel> m_modelProviderProjectClass;
        private readonly ModelProvider<ActivationModel> m_modelProviderActivation;

        /// <summary>
        /// Returns the request's PathBase, or "/" when PathBase is empty. An app hosted under a
        /// virtual directory therefore sends the user back into that directory after login and
        /// logout, not to the host root.
        /// </summary>
        private string GetRedirectUri()
        {
            var redirectUri = "/";
            var httpRequest = HttpContext.Request;
            if (httpRequest.PathBase.HasValue)
            {
                redirectUri = httpRequest.PathBase.Value;
            }
            return redirectUri;
        }

        /// <summary>
        /// Задаст вопрос провайдеру в лице SignIn, а не нам
        /// </summary>
        public async Task SignIn()
        {
            // A challenge on the OpenID Connect scheme answers with a redirect to the provider's
            // login page. After login the handler sends the browser on to RedirectUri.
            await HttpContext.ChallengeAsync(OpenIdConnectDefaults.AuthenticationScheme, new AuthenticationProperties
            {
                RedirectUri = GetRedirectUri()
            });
        }

        public async Task SignOut()
        {
            // Both sign-outs use the same return address. The cookie sign-out removes the local
            // ticket, and the OpenID Connect sign-out then redirects to the provider to end its
            // session.
            var redirectUri = GetRedirectUri();
            //Обязательное удаление локальной информации
            await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme,
                new AuthenticationProperties
                {
                    RedirectUri = redirectUri
                });

            //Отъезжай Увидимся Удаление куков СЕРВИС провайдера
            await HttpContext.SignOutAsync(OpenIdConnectDefaults.AuthenticationScheme,
                new AuthenticationProperties
                {
                    RedirectUri = redirectUri
                });

            #region Чистка кук опцией idsrv
            // Deletes cookies with these names by writing expired copies into this response. This
            // reaches only cookies the browser sends to this host and the default path.
            Response.Cookies.Delete("idsrv");
            Response.Cookies.Delete("idsrv.session");
            #endregion
        }

        /// <summary>
        /// Returns true once exp lies in the past, otherwise false. It throws a SoftException with
        /// an empty message when the user is not authenticated or has no exp claim. Example: exp at
        /// 10:00 UTC and now at 10:01 UTC gives true.
        /// </summary>
        public bool TokenExpired()
        {
            if (HttpContext.User.Identity.IsAuthenticated)
            {
                DateTime now = DateTime.UtcNow;
                string expClaim = HttpContext.User.Claims.FirstOrDefault(x => x.Type == "exp")?.Value;

                if (expClaim != null)
                {
                    // exp holds Unix seconds. It is parsed as a double and truncated to long, and
                    // the DateTime taken from the offset holds a UTC value, which is why it is
                    // compared with UtcNow.
                    var tokenDateTime = DateTimeOffset.FromUnixTimeSeconds((long)Convert.ToDouble(expClaim)).DateTime;
                    if (now > tokenDateTime)
                    {
                        return true;
                    }
                    return false;
                }
            }
            throw new SoftException("");
        }

        /// <summary>
        /// Whatever error details the provider sends, the result is a redirect to PathBase or "/",
        /// the same target GetRedirectUri computes.
        /// </summary>
        public ActionResult Error([FromQueryAttribute] string error, [FromQueryAttribute] string error_description,
            [FromQueryAttribute] string hint)
        {
            return Redirect(HttpContext.Request.PathBase.HasValue ? HttpContext.Request.PathBase.Value : "/");
        }

        /// <summary>
        /// Wraps the status in an object so the client receives a Status field.
        /// </summary>
        public Object CheckToken()
        {
            return new
            {
                Status = GetTokenStatus(HttpContext.User)
            };
        }

        /// <summary>
        /// Trades the stored refresh token for new tokens and writes them back into the
        /// authentication cookie. Returns an object with ExpirationTime on success. Returns null
        /// when the session cannot be restored, no refresh token is stored, the provider reports an
        /// error, or anything throws; exceptions are only logged. TokenAuth treats null as a
        /// finished session.
        /// </summary>
        public async Task<Object> RefreshTokens()
        {
            try
            {
                #region Восстановление сессии при её отсутствии
                // The final step updates UserSession, so a missing session is restored first. If
                // restoring fails, the method gives up at once with null.
                if (!IsSessionInitiated)
                {
                    await TryRestoreUserSession();
                    //Если восстановить не удалось
                    if (!IsSessionInitiated) return null;
                }
                #endregion

                var context = HttpContext;
                // The cookie ticket is authenticated explicitly so that its Principal and
                // Properties can be reissued below with the new tokens.
                var result = await context.AuthenticateAsync(CookieAuthenticationDefaults.AuthenticationScheme);
                var refreshToken = await context.GetTokenAsync("refresh_token");

                string startToken = await context.GetTokenAsync("access_token");
                if (!string.IsNullOrEmpty(refreshToken))
                {
                    // The current access token is sent along with the refresh token. An empty
                    // refresh token skips the call, and the method ends with null.
                    var tokenResponse = await m_authenticationClient.RequestRefreshTokenAsync(startToken, refreshToken);
                    if (!tokenResponse.IsError)
                    {
                        var expirationTime = tokenResponse.GetTokenExpiration();
                        // StoreTokens replaces every token kept in the ticket, so all of them are
                        // set here: id, access, refresh, token type and expires_at. expires_at is
                        // written as round-trip ISO 8601 text in the invariant culture.
                        var tokens = new List<AuthenticationToken>()
                        {
                            new AuthenticationToken
                            {
                                Name = OpenIdConnectParameterNames.IdToken,
                                Value = tokenResponse.IdentityToken
                            },
                            new AuthenticationToken
                            {
                                Name = OpenIdConnectParameterNames.AccessToken,
                                Value = tokenResponse.AccessToken
                            },
                            new AuthenticationToken
                            {
                                Name = OpenIdConnectParameterNames.RefreshToken,
                                Value = tokenResponse.RefreshToken
                            },
                            new AuthenticationToken
                            {
                                Name = OpenIdConnectParameterNames.TokenType,
                                Value = "Bearer"
                            },
                            new AuthenticationToken
                            {
                                Name = "expires_at",
                                Value = expirationTime.ToString("o", CultureInfo.InvariantCulture)
                            }
                        };
                        result.Properties.StoreTokens(tokens);
                        // Reissuing the cookie is what saves the new tokens; without SignInAsync
                        // later requests would still send the old ones. The session's copy of the
                        // expiry is updated to match.
                        await context.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, result.Principal, result.Properties);
                        await UserSession.SetAccessTokenValidTo(expirationTime, true);
                        return new
                        {
                            ExpirationTime = expirationTime
                        };
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Ошибка при обновлении токена");
            }
            return null;
        }

        /// <summary>
        /// Uses a five-minute refresh window. Example: with exp at 10:00 UTC, a time of 09:57 gives
        /// NeedRefresh, because 09:57 plus 5 minutes is later than 10:00. A time of 09:50 gives
        /// Authenticated, and 10:00:01 gives Expired.
        /// </summary>
        private TokenStatus GetTokenStatus(ClaimsPrincipal user)
        {
            if (user != null)
            {
                // Without the OpenID Connect setting or a user session the result is
                // NotAuthenticated, not NotUse.
                if (!string.IsNullOrEmpty(SystemSettings.Config.UserName) && UserSession != null)
                {
                    if (user.Identity?.IsAuthenticated ?? false)
                    {
                        var now = DateTime.UtcNow;
                        string expClaim = user.Claims.FirstOrDefault(x => x.Type == "exp")?.Value;
                        if (expClaim != null)
                        {
                            var tokenDateTime =
                                DateTimeOffset.FromUnixTimeSeconds((long)Convert.ToDouble(expClaim)).DateTime;
                            if (now > tokenDateTime)
                                return TokenStatus.Expired;
                            const int diffMinute = 5;
                            if (now.AddMinutes(diffMinute) > tokenDateTime)
                            {
                                return TokenStatus.NeedRefresh;
                            }
                        }
                        else
                        {
                            //Аутентифицирован но не имеет срока действия? (старый токен ID сервиса)
                            return TokenStatus.Authenticated;
                        }
                        return TokenStatus.Authenticated;

                    }
                }
                return TokenStatus.NotAuthenticated;
            }
            return TokenStatus.NotUse;
        }

        /// <summary>
        /// В случае успешного входа значение DateTime.Now меньше, чем DateTime.UtcNow из-за часовых поясов и timezone.
        /// Дополнительная инфа:
        /// DateTime.Now возвращает локальное время, в котором работает этот компьютер, в то время как
        /// DateTime.UtcNow возвращает серверное время GMT.
        /// Команда DateTime.Now также учитывает настройки, заданные в ОС, что позволяет меняя TimeZone в ОС менять и Time, в программе,использующей DateTime.Now.
        /// </summary>
        /// <returns>Время валидности токена. Если 0 - возвращать ошибку</returns>
        ///Логирование в случае ошибки внутри
        public async Task<DateTime> TokenAuth(string rsa, CancellationToken cancellationToken)
        {
            string errorMsg = "Ошибка при входе через Сервис-ID";
            Exception exception = null;
            try
            {
                // If the request is not authenticated, the try block does nothing and control
                // falls through to the last throw.
                if (User.Identity.IsAuthenticated)
                {
                    var clientId = ClientId;
                    string accessTokenString = await HttpContext.GetTokenAsync("access_token");
                    UserClaims userClaims = new UserClaims();
                    JwtSecurityToken accessToken = new JwtSecurityTokenHandler().ReadJwtToken(accessTokenString);
                    //Проверка наличия права на обращение к серверу по Дате
                    if (DateTime.UtcNow > accessToken.ValidTo)
                    {
                        // An expired access token gets one refresh. A null result ends the login
                        // with an error; otherwise the access token is read again.
                        object res = await RefreshTokens();
                        if (res == null)
                        {
                            throw new SoftException("OpenIdConnect: Сессия пользователя завершена");
                        }
                        accessToken = new JwtSecurityTokenHandler().ReadJwtToken(await HttpContext.GetTokenAsync("access_token"));
                    }
                    // Claim types match case-insensitively, and a missing claim leaves its field
                    // null.
                    userClaims.UserName = accessToken.Claims.FirstOrDefault(c => c.Type.Equals("preferred_username", StringComparison.OrdinalIgnoreCase))?.Value;
                    userClaims.Server = accessToken.Claims.FirstOrDefault(c => c.Type.Equals("server", StringComparison.OrdinalIgnoreCase))?.Value;
                    userClaims.Database = accessToken.Claims.FirstOrDefault(c => c.Type.Equals("database", StringComparison.OrdinalIgnoreCase))?.Value;

                    //Добавлено для работы с БД отличных от SQL server
                    string datasourcetype = accessToken.Claims.FirstOrDefault(c => c.Type.Equals("datasourcetype", StringComparison.OrdinalIgnoreCase))?.Value;
                    // A datasourcetype claim, when present, must parse case-insensitively as a
                    // DataSourceTypes value. Without that claim, a token with neither server nor
                    // database falls back to the configured Server, DataBase and DataSourceType. A
                    // token with either of them but no type is rejected.
                    if (!string.IsNullOrEmpty(datasourcetype))
                    {
                        if (Enum.TryParse(datasourcetype, true, out DataSourceTypes dataSourceType))
                        {
                            userClaims.DataSourceType = dataSourceType;
                        }
                        else throw new SoftException($"{errorMsg}: неизвестный DataSourceType={datasourcetype}!");
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(userClaims.Server) && string.IsNullOrEmpty(userClaims.Database))
                        {
                            //Если нет, то в SystemSetting прописано подключение к БД, то будем идти от него
                            userClaims.Database = SystemSettings.Config.DataBase;
                            userClaims.Server = SystemSettings.Config.Server;
                            userClaims.DataSourceType = SystemSettings.Config.DataSourceType;
                        }
                        else throw new SoftException($"{errorMsg}: DataSourceType is null or empty!");
                    }

                    // Each login builds a new UserSession, named after the token's user. Its
                    // expiry is set to the token's ValidTo before the connection is set up.
                    var userSession = new UserSession(UserSessionStorage) { AuthSvcName = userClaims.UserName };
                    await userSession.SetAccessTokenValidTo(accessToken.ValidTo, false);

                    //Добавление информации о новой сессии в UserSession и подключение к PDO
                    await userSession.InitConnectionSetting(HttpContext, clientId, userClaims.UserName
                            , null, userClaims.DataSourceType.Value,
                         userClaims.Server, userClaims.Database,
                         rsa, AuthorizationType.OpenIdConnect,
                         AuthorizationType.ActiveDirectory, Logger, null, true, null);

                    //Завершаем вход (система регистрации)
                    await LoginManager.LoginUserSessionAsync(userSession, Logger, m_listCacheModel, m_modelProviderProjectClass, m_modelProviderActivation, HttpContext, cancellationToken);

                    Logger.LogInformation($"Вход в комплекс {userClaims.UserName} sid:" + clientId);

                    // ValidTo comes from the token in force: the refreshed one when RefreshTokens
                    // replaced it above.
                    return accessToken.ValidTo;
                }
            }
            catch (Exception e)
            {
                // Any failure is logged here. After cleanup it is thrown again as a SoftException
                // that carries the original message.
                Logger.LogError(e, errorMsg);
                exception = e;
            }
            // After a failure an authenticated user is signed out locally and at the provider, so
            // the browser does not keep the cookie of a failed login.
            if (User.Identity.IsAuthenticated)
                await SignOut();
            if (exception != null)
                throw new SoftException(errorMsg + ": " + exception.Message);
            throw new SoftException(errorMsg + ": пользователь не аутентифицирован!");
        }
        #endregion
    }
}
