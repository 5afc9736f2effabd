/*
 * Runs the ESIA sign-in flow and keeps its state between requests in a shared IMemoryCache.
 * GetEsiaAuthInfo fetches the authorization data and caches it under its State value.
 * GetAccountDescriptionAsync handles the callback: it accepts only a cached state, loads the
 * account, and caches the account under a fresh GUID. GetClaims writes that GUID into a cookie
 * claim, and GetAccountDescription later uses the claim to find the cached account again. Each
 * public method returns null rather than throwing: for missing input, an unknown key, or an
 * exception, which is logged.
 */
using Allabex.Core.Configuration;
using Allabex.Core.DomainObjects;
using Allabex.Core.DomainObjects.Adapters;
using Allabex.LoginAttemptFilter.Services;
using Allabex.Webservice.Lib;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;

namespace web_core.Services
{
    public class EsiaService
    {
        #region Fields

        private readonly ILogger<EsiaService> m_logger;

        private readonly AuthorizationManagerAdapter m_authorizationManagerAdapter;

        private readonly IMemoryCache m_memoryCache;
        private readonly ILoginAttemptManager m_loginAttemptManager;

        #endregion

        #region Constructors

        public EsiaService(ILogger<EsiaService> logger, AuthorizationManagerAdapter authorizationManagerAdapter, IMemoryCache memoryCache, ILoginAttemptManager loginAttemptManager)
        {
            m_logger = logger;
            m_authorizationManagerAdapter = authorizationManagerAdapter;
            m_memoryCache = memoryCache;
            m_loginAttemptManager = loginAttemptManager;
        }

        #endregion

        #region Методы

        /// <summary>
        /// Returns null when the helper gives an empty string, when deserialization hits any error,
        /// or when an exception is thrown.
        /// </summary>
        public EsiaAuthInfo GetEsiaAuthInfo(string server, string database, string redirectUri)
        {
            try
            {
                var authInfoJson = AuthorizationServiceHelper.GetEsiaAuthorizationUrl(server, database, redirectUri);
                if (string.IsNullOrEmpty(authInfoJson))
                    return null;
                var success = true;
                // The error handler marks every error as handled, so deserialization runs to the
                // end instead of throwing. It also clears success, which makes the method return
                // null. With MissingMemberHandling.Error, a JSON property that EsiaAuthInfo lacks
                // counts as such an error.
                var serializeSettings = new JsonSerializerSettings
                {
                    Error = (_, args) =>
                    {
                        success = false;

                        args.ErrorContext.Handled = true;
                    },
                    MissingMemberHandling = MissingMemberHandling.Error
                };
                var esiaAuthInfo = JsonConvert.DeserializeObject<EsiaAuthInfo>(authInfoJson, serializeSettings);
                if (!string.IsNullOrEmpty(esiaAuthInfo?.State))
                {
                    // The state is cached before success is checked. The callback finds it by this
                    // key.
                    m_memoryCache.Set(esiaAuthInfo.State, esiaAuthInfo);
                }
                return success ? esiaAuthInfo : null;
            }
            catch (Exception e)
            {
                m_logger?.LogError(e, nameof(GetEsiaAuthInfo));
            }

            return null;
        }
        public async Task<AccountDescription> GetAccountDescriptionAsync(string code, string state, DataSourceTypes dataSourceType, string server, string database, string ipAddress,
            CancellationToken cancellationToken)
        {
            try
            {
                // The callback is accepted only if its state matches one cached by
                // GetEsiaAuthInfo; an unknown state or a missing code gives null. A state is
                // accepted once: it leaves the cache with its callback.
                if (!string.IsNullOrEmpty(state) && !string.IsNullOrEmpty(code) && m_memoryCache.TryGetValue(state, out EsiaAuthInfo esiaAuthInfo))
                {
                    m_memoryCache.Remove(state);
                    // An empty logout callback URI is passed to the account lookup.
                    const string logoutCallbackUri = "";
                    // The data source type, server and database passed on are read from the
                    // platform configuration section.
                    var accountDescription = await AuthorizationServiceHelper.GetAccountDescriptionAsync(
                        ipAddress, null, null, null, null, null, code, CustomSettings<SystemSettings, PlatformConfigSection>.Config.DataSourceType,
                        CustomSettings<SystemSettings, PlatformConfigSection>.Config.Server,
                        CustomSettings<SystemSettings, PlatformConfigSection>.Config.DataBase, AuthorizationType.ESIA, logoutCallbackUri,
                        m_authorizationManagerAdapter, m_loginAttemptManager,
                        cancellationToken);

                    if (accountDescription == null)
                        return null;
                    // Note is overwritten with a new GUID string. That GUID becomes the cache key
                    // for the account and the value of the AccountDescription claim.
                    accountDescription.Note = $"{Guid.NewGuid()}";
                    m_memoryCache.Set(accountDescription.Note, accountDescription);

                    return accountDescription;
                }
            }
            catch (Exception e)
            {
                m_logger?.LogError(e, nameof(GetAccountDescriptionAsync));
            }

            return null;
        }

        public List<Claim> GetClaims(AccountDescription accountDescription)
        {
            // Null input gives null. Otherwise the result has three claims: the login as Name, the
            // name as GivenName, and the cache key from Note.
            return accountDescription == null ? null : new List<Claim>
            {
                new Claim(ClaimTypes.Name, accountDescription.Login),
                new Claim(ClaimTypes.GivenName, accountDescription.Name),
                new Claim("AccountDescription", accountDescription.Note)
            };
        }

        /// <summary>
        /// Reverses GetClaims: it reads the AccountDescription claim's key and looks the account up
        /// in the cache.
        /// </summary>
        public AccountDescription GetAccountDescription(IEnumerable<Claim> claims)
        {
            // Only the first AccountDescription claim is used, and a null claims sequence is
            // treated as having none.
            var claim = claims?.FirstOrDefault(c => c.Type == "AccountDescription");
            if (!string.IsNullOrEmpty(claim?.Value))
            {
                // Gives null once the entry is no longer in the memory cache, even if the claim is
                // still present.
                if (m_memoryCache.TryGetValue(claim.Value, out AccountDescription accountDescription))
                {
                    return accountDescription;
                }
            }
            return null;
        }

        #endregion
    }
}
