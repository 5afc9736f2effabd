/*
 * Provides two system endpoints. SaveInCache splits a string into parts and stores them in the
 * shared session storage under the caller's client id, keyed by refs, but only for an authorized
 * session. GetInfo assembles a SystemInfoDto from platform configuration, from whether the
 * external authentication service publishes an authorize endpoint, and from how the current user
 * signed in. GetInfo has no authorization check of its own.
 */
using Allabex.Core;
using Allabex.Core.Configuration;
using Allabex.Core.Data.Client;
using Allabex.Core.DomainObjects;
using Allabex.Webservice.Client;
using Allabex.Webservice.Lib;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using System;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Autofac;

namespace web_core.Controllers
{
    public class SystemController : BaseController<SystemController>
    {
        private readonly Models.ISessionStorage m_sessionStorage;
        private readonly AuthenticationClient m_authenticationClient;
        private readonly Services.EsiaService m_esiaService;

        public SystemController(ILogger<SystemController> logger,IUserSessionStorage userSessionStorage, Models.ISessionStorage sessionStorage, AuthenticationClient authenticationClient, Services.EsiaService esiaService)
            : base(logger, userSessionStorage)
        {
            m_sessionStorage = sessionStorage;
            m_authenticationClient = authenticationClient;
            m_esiaService = esiaService;
        }

        public async Task<object> SaveInCache(string str, string refs)
        {
            // Callers without a signed-in session get null (an empty response), not an error status.
            if (UserSession?.IsAuthorized != true) return null;
            // Empty parts are kept: "a_sep_b_sep_" becomes ["a", "b", ""]. str must not be null.
            var arr = str.Split(new[] {"_sep_"}, StringSplitOptions.None);
            await m_sessionStorage.PutAsync(ClientId, refs, arr);
            return new EmptyResult();
        }

        /// <summary>
        /// NoStore with location None keeps browsers and proxies from caching this reply, so each
        /// call reflects the current sign-in state.
        /// </summary>
        [HttpPost]
        [ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
        public async Task<SystemInfoDto> GetInfo(string mode, CancellationToken cancellationToken)
        {
            // The Referer header is preferred, with a "Referer" query value as the fallback; when
            // neither is present the result is an empty string.
            var refer = !string.IsNullOrEmpty(Request.Headers["Referer"]) ? Request.Headers["Referer"].ToString() : Request.Query["Referer"].ToString();
            string warningText = await UtilsFile.GetLoginInfoTextAsync(Logger, false, cancellationToken);
            // Recovery is allowed only when a recovery account login is configured and
            // AllowRecoveryPassword, defaulting to "true", parses as true; a value other than
            // "true" or "false" makes Convert.ToBoolean throw.
            var systemAllowRecoveryPassword = !String.IsNullOrEmpty(CustomSettings<SystemSettings, PlatformConfigSection>.Config.AuthorizationAccountLogin);
            var configAllowRecoveryPassword = Convert.ToBoolean(ConfigurationUtils.Get(CustomSettings<SystemSettings, PlatformConfigSection>.Config.Settings, "AllowRecoveryPassword", "true"));
            var allowRecoveryPassword = configAllowRecoveryPassword && systemAllowRecoveryPassword;

            bool useAuthenticationService = false;

            // The service counts as usable only when it is enabled and its OIDC configuration has
            // a non-empty authorize endpoint. Any failure is logged and treated as unusable, so
            // GetInfo still answers.
            if (m_authenticationClient.IsEnabled)
            {
                try
                {
                    var config = await m_authenticationClient.GetOidcConfigAsync();
                    if (!string.IsNullOrEmpty(config?.AuthorizeEndpoint))
                    {
                        useAuthenticationService = true;
                    }
                }
                catch (Exception e)
                {
                    Logger.LogError(e, "Ошибка при получении информации от сервиса аутентификации");
                    useAuthenticationService = false;
                }
            }

            var isCookieAuthenticated = User.Identity.IsAuthenticated;
            // A signed-in user counts as ESIA-authenticated when the ESIA service finds an account
            // description in the user's claims.
            var isEsiaAuthenticated = isCookieAuthenticated && m_esiaService.GetAccountDescription(User.Claims) != null;

            // IsAuthenticated covers only cookie sign-ins that are not ESIA ones, so it and
            // IsEsiaAuthenticated are never both true.
            var isAuthenticated = isCookieAuthenticated && !isEsiaAuthenticated;

            // Absent settings fall back to defaults: the string "10000" for AjaxConnectTimeout,
            // "65536" for PacketSize_IL, and PreviewPrimaryImage.True for a missing preview
            // setting.
            return new SystemInfoDto
            {
                AppName = CustomSettings<SystemSettings, PlatformConfigSection>.Config.UserApplicationName,
                Version = ApplicationContext.Current.FileVersion,
                AuthorizationType = CustomSettings<SystemSettings, PlatformConfigSection>.Config.AuthorizationType,
                AuthorizationMask = CustomSettings<SystemSettings, PlatformConfigSection>.Config.AuthorizationMask,
                UseAuthorizationService = (!string.IsNullOrEmpty(CustomSettings<SystemSettings, PlatformConfigSection>.Config.AuthorizationService)),
                AjaxConnectTimeout = ConfigurationUtils.Get(CustomSettings<SystemSettings, PlatformConfigSection>.Config.Settings, "AjaxConnectTimeout", "10000"),
                PacketSize_IL = ConfigurationUtils.Get(CustomSettings<SystemSettings, PlatformConfigSection>.Config.Settings, "PacketSize_IL", "65536"),
                LoginNewsShow = (!string.IsNullOrEmpty(CustomSettings<SystemSettings, PlatformConfigSection>.Config.DbNewsAccount)),
                LoginInfoTxt = warningText,
                AllowRecoveryPassword = allowRecoveryPassword,
                IsRequiredPassword = DataProvider.IsRequiredPassword(CustomSettings<SystemSettings, PlatformConfigSection>.Config.DataSourceType),
                SessionStorage = WebApplicationContext.GetCacheInfo(null),
                PreviewPrimaryImage = ConfigurationUtils.Get<PreviewPrimaryImage>(CustomSettings<SystemSettings, PlatformConfigSection>.Config.Settings, "PreviewPrimaryImage") ?? PreviewPrimaryImage.True,
                IsEsiaAuthenticated = isEsiaAuthenticated,
                UseAuthenticationService = useAuthenticationService,
                IsAuthenticated = isAuthenticated

            };
        }
    }
}
