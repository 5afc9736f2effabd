/*
 * Serves an admin control panel over web actions. FormAdminCPLogin checks the posted credentials
 * against configured values and stores a new AccessToken in session storage under the caller's
 * client id. Most later actions pass the token's key to CheckAccess before doing anything else.
 * The actions read and write server configuration through AppConfigProcessor and rewrite the
 * login-notification JSON file. They also manage news, which is kept as mail messages reached
 * through the mail adapters and a connection built from the configured news account. Failures are
 * caught, logged and returned as a QueryResult or response carrying a "#err#"-prefixed message;
 * only FormAdminCPLogout lets its exceptions propagate.
 */
#nullable disable

using Allabex.Core.Configuration;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.DomainObjects.Adapters.MailManager;
using Allabex.Core.DomainObjects.MailManager;
using Allabex.Core.Utils;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using UploadTools;
using web_core.Models;
using static web_core.Models.AdminCP;

namespace web_core.Controllers
{
    /// <summary>
    /// Controller for the admin panel actions; ClientId, Logger and
    /// SESSION_STORAGE_ACCESS_TOKEN_KEY come from the base class, which also receives the user
    /// session storage.
    /// </summary>
    public class CPanelController : BaseController<CPanelController>
    {
        private readonly MailGroupAdapter m_mailGroupAdapter;
        /// <summary>
        /// Holds the admin AccessToken per client id, and is also handed to each MailManager built
        /// by GetMailManager.
        /// </summary>
        private readonly ISessionStorage m_sessionStorage;
        private readonly MailListAdapter m_mailListAdapter;
        private readonly MailEditAdapter m_mailEditAdapter;

        public CPanelController(ILogger<CPanelController> logger,
            MailGroupAdapter mailGroupAdapter,
            MailListAdapter mailListAdapter,
            MailEditAdapter mailEditAdapter,
            ISessionStorage sessionStorage,
            IUserSessionStorage userSessionStorage
            ) : base(logger, userSessionStorage)
        {
            m_mailGroupAdapter = mailGroupAdapter;
            m_sessionStorage = sessionStorage;
            m_mailListAdapter = mailListAdapter;
            m_mailEditAdapter = mailEditAdapter;
        }

        /// <summary>
        /// Passes only when three things hold: the remote IP is allowed (AllowIP called with true),
        /// a token is stored for this client, and that token accepts the given key. Any failed
        /// check deletes the stored token, so one bad key ends the admin session and the client
        /// must log in again. It then throws; callers turn the exception into an error result,
        /// except FormAdminCPLogout, where it propagates.
        /// </summary>
        private async Task CheckAccess(string token)
        {
            var clientId = ClientId;
            var httpContext = HttpContext;

            var accessToken = await m_sessionStorage.GetAsync<AccessToken>(clientId, SESSION_STORAGE_ACCESS_TOKEN_KEY);
            bool hasAccessToken = accessToken != null;

            if (!(LoginManager.AllowIP(httpContext, true, Logger) && hasAccessToken && accessToken.IsValid(token)))
            {
                if (hasAccessToken)
                {
                    await m_sessionStorage.RemoveAsync(clientId, SESSION_STORAGE_ACCESS_TOKEN_KEY);
                }

                throw new Exception("Ошибка доступа к конфигуратору ClientId: " + ClientId + " ip: " + LoginManager.GetRemoteIP(httpContext, true));
            }
        }

        /// <summary>
        /// Success requires an allowed IP, a non-empty configured AdminCPLogin, and exact matches
        /// for login and password. An empty configured login therefore disables panel login
        /// entirely. On success it stores a fresh AccessToken and returns its Key as "success"; the
        /// client must send that key as the key argument of later calls. Every failure, including a
        /// storage error, returns null, because the bare throw only routes control into the catch.
        /// </summary>
        public async Task<object> FormAdminCPLogin(string login, string password)
        {
            try
            {
                var loginCfg = ConfigurationUtils.Get(CustomSettings<SystemSettings>.Config.Settings, "AdminCPLogin", "");
                var passwordCfg = ConfigurationUtils.Get(CustomSettings<SystemSettings>.Config.Settings, "AdminCPPassword", "");

                if (LoginManager.AllowIP(HttpContext, true, Logger) && !string.IsNullOrEmpty(loginCfg) && loginCfg == login && passwordCfg == password)
                {
                    var accessToken = new AccessToken();
                    await m_sessionStorage.PutAsync(ClientId, SESSION_STORAGE_ACCESS_TOKEN_KEY, accessToken);
                    return new { success = accessToken.Key };
                }
                else
                {
                    throw new Exception();
                }
            }
            catch
            {
                return null;
            }
        }

        public async Task<ProxyStoreResponse<IEnumerable<Microsoft.Extensions.Configuration.IConfigurationSection>, string>> GetAppConfig(string key)
        {
            try
            {
                // Token check comes first, so a bad key never reads configuration.
                await CheckAccess(key);

                var data = new AppConfigProcessor().GetWebConfigInfo();
                return new ProxyStoreResponse<IEnumerable<Microsoft.Extensions.Configuration.IConfigurationSection>, string> { data = data };
            }
            catch (Exception ex)
            {
                Logger.LogError(ex.Message);
                return ProxyStoreResponse<IEnumerable<Microsoft.Extensions.Configuration.IConfigurationSection>, string>.CreateErrorResponse("#err#Ошибка загрузки конфига");
            }
        }

        /// <summary>
        /// There is no try/catch here, so a rejected key reaches the caller as an exception rather
        /// than a QueryResult. After success the token is removed, and any later call with the same
        /// key fails CheckAccess.
        /// </summary>
        public async Task<QueryResult> FormAdminCPLogout(string key)
        {
            await CheckAccess(key);

            var clientId = ClientId;
            await m_sessionStorage.RemoveAsync(clientId, SESSION_STORAGE_ACCESS_TOKEN_KEY);

            return new QueryResult(0);
        }

        public async Task<QueryResult> SaveNotificationPath(string key, string filePath)
        {
            try
            {
                await CheckAccess(key);

                // Validation runs before anything is written, so a rejected path changes neither
                // the config file nor the in-memory setting.
                ValidateNotificationsFilePath(filePath);

                var saveData = new Dictionary<string, string>()
                {
                    {"WarningMessageFile", filePath }
                };

                var appConfigProcessor = new AppConfigProcessor();
                appConfigProcessor.SaveWebConfig(saveData);

                // The in-memory setting is updated only after SaveWebConfig returns, so the
                // running process uses the new path without a reload; if the save throws, the old
                // path stays in effect.
                CustomSettings<SystemSettings>.Config.WarningMessageFile = filePath;

                return new QueryResult(0);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex.Message);
                return new QueryResult(-1, "#err#Ошибка сохранения пути");
            }
        }

        public async Task<IProxyStoreResponse<List<LoginNotification>, string>> GetNotifications(string key)
        {
            try
            {
                await CheckAccess(key);

                var dataStr = await UtilsFile.GetLoginInfoTextAsync(Logger, true);
                // Missing or empty text yields an empty list, because JsonSerializer throws on an
                // empty string instead of returning an empty result.
                if (string.IsNullOrEmpty(dataStr))
                {
                    return ProxyStoreResponse<List<LoginNotification>, string>.CreateSuccessResponse(new List<LoginNotification>());
                }

                var data = JsonSerializer.Deserialize<List<LoginNotification>>(dataStr);
                return ProxyStoreResponse<List<LoginNotification>, string>.CreateSuccessResponse(data);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex.Message);
                return ProxyStoreResponse<List<LoginNotification>, string>.CreateErrorResponse("#err#Ошибка загрузки уведомлений");
            }
        }

        public async Task<QueryResult> SaveNotifications(string key, List<LoginNotification> data)
        {
            try
            {
                await CheckAccess(key);

                // Replaces the whole notifications file with the serialized list; the posted list
                // is the complete new set, not a patch.
                var path = GetNotificationsFullFilePath();
                var content = JsonSerializer.Serialize(data);
                System.IO.File.WriteAllText(path, content, Encoding.UTF8);

                return new QueryResult(0);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex.Message);
                return new QueryResult(-1, "#err#Ошибка сохранения уведомлений");
            }
        }

        public async Task<QueryResult> SaveConfig(string key, Dictionary<string, string> data)
        {
            try
            {
                await CheckAccess(key);

                var appConfigProcessor = new AppConfigProcessor();
                // Every key in the posted dictionary goes straight to the config writer.
                appConfigProcessor.SaveWebConfig(data);

                return new QueryResult(0);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex.Message);
                // A failed write is recognised only by the text of the exception message, which
                // gets a specific permission hint; any other failure gets the generic message.
                if (ex.Message.Contains("Access to the path")) return new QueryResult(-1, "#err#Нет доступа на запись файла конфигурации. Установите параметры доступа, разрешающие запись");
                return new QueryResult(-1, "#err#Ошибка сохранения конфигурации сервера");
            }
        }

        public async Task<IProxyStoreResponse<List<LoginNews>, string>> GetNews(string key)
        {
            try
            {
                await CheckAccess(key);

                var args = GetNewsCommandArguments();
                // With no news account configured, an empty list is returned as a success rather
                // than an error.
                if (args == null)
                {
                    return ProxyStoreResponse<List<LoginNews>, string>.CreateSuccessResponse(new List<LoginNews>());
                }

                var mgo = await m_mailGroupAdapter.LoadDataAsync(args);

                var data = AdminCP.ConvertMailOutcomeToNews(mgo);
                return ProxyStoreResponse<List<LoginNews>, string>.CreateSuccessResponse(data);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex.Message);
                return ProxyStoreResponse<List<LoginNews>, string>.CreateErrorResponse("#err#Ошибка загрузки новостей");
            }
        }

        public async Task<QueryResult> SaveDBNewsAccount(string key, string login, string password)
        {
            try
            {
                await CheckAccess(key);

                var saveData = new Dictionary<string, string>()
                {
                    {"DBNewsAccount", login },
                    {"DBNewsPassword", password }
                };

                var appConfigProcessor = new AppConfigProcessor();
                appConfigProcessor.SaveWebConfig(saveData);

                // Like SaveNotificationPath, this persists first and then updates the in-memory
                // settings that GetNewsCommandArguments reads, so the next news call uses the new
                // account at once.
                CustomSettings<SystemSettings>.Config.DbNewsAccount = login;
                CustomSettings<SystemSettings>.Config.DbNewsPassword = password;

                return new QueryResult(0);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex.Message);
                return new QueryResult(-1, "#err#Ошибка сохранения новостого аккаунта");
            }
        }

        /// <summary>
        /// Returns null when the news account, database or server setting is empty; an empty
        /// password is still accepted. The remote IP is read with the flag false, unlike the true
        /// used in CheckAccess. The fixed Arguments array {1L, null} and LicensingMode.None are
        /// passed unchanged to the adapters.
        /// </summary>
        private Allabex.Core.Data.CommandArguments GetNewsCommandArguments()
        {
            var ip = LoginManager.GetRemoteIP(HttpContext, false);
            var loginNewsInfo = CustomSettings<SystemSettings>.Config.DbNewsAccount;
            var loginNewsBase = CustomSettings<SystemSettings>.Config.DataBase;
            var loginNewsServer = CustomSettings<SystemSettings>.Config.Server;
            if (string.IsNullOrEmpty(loginNewsInfo) || string.IsNullOrEmpty(loginNewsBase) || string.IsNullOrEmpty(loginNewsServer))
            {
                return null;
            }

            var args = new CommandArguments(new ConnectionSettings { UserName = loginNewsInfo, Password = CustomSettings<SystemSettings>.Config.DbNewsPassword, DataSourceType = CustomSettings<SystemSettings>.Config.DataSourceType, DataBase = loginNewsBase, Server = loginNewsServer, UserHostAddress = ip }, null) { LicensingMode = LicensingMode.None, Arguments = new object[] { 1L, null } };
            return args;
        }

        /// <summary>
        /// A new MailManager is built on each call over the injected adapters and session storage.
        /// </summary>
        private MailManager GetMailManager()
        {
            return new MailManager(m_mailListAdapter, m_mailEditAdapter, m_sessionStorage);
        }

        public async Task<QueryResult> CreateNews(string key, string id, string theme, string body, string state)
        {
            try
            {
                await CheckAccess(key);

                var args = GetNewsCommandArguments();
                if (args == null)
                {
                    // Unlike the other news actions, this returns null instead of a QueryResult
                    // when no news account is configured.
                    return null;
                }

                // GetUserId returns -1 on any lookup failure, so a failed lookup falls to the
                // throw below and produces the generic save error.
                var userId = GetUserId(args);
                if (userId > 0)
                {
                    // An empty state becomes MailState.Default; otherwise Enum.Parse matches the
                    // name, and an unknown name throws. An empty id becomes -1, and a non-numeric
                    // id makes int.Parse throw. Both throws end in the catch. SendTo maps the
                    // resolved user id to an array that holds the account user name twice.
                    var mailData = new MailData()
                    {
                        Theme = theme,
                        Body = body,
                        TextBody = body,
                        State = string.IsNullOrEmpty(state) ? MailState.Default : (MailState)Enum.Parse(typeof(MailState), state),
                        ID = string.IsNullOrEmpty(id) ? -1 : int.Parse(id),
                        SendTo = new Dictionary<int, string[]>() { { userId, new string[] { args.ConnectionSettings.UserName, args.ConnectionSettings.UserName } } }
                    };

                    await m_mailListAdapter.SendMailAsync(args, mailData);
                }
                else
                {
                    throw new Exception();
                }

                return new QueryResult(0);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex.Message);
                return new QueryResult(-1, "#err#Ошибка сохранения новости");
            }
        }

        public async Task<object> DeleteNews(string key, string id)
        {
            try
            {
                await CheckAccess(key);

                var args = GetNewsCommandArguments();
                if (args == null)
                {
                    // With no news account configured, this returns a bare -1 result without an
                    // error message.
                    return new QueryResult(-1);
                }

                await GetMailManager().DeleteMailAsync(args, new string[] { id });
                return new QueryResult(0);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex.Message);
                return new QueryResult(-1, "#err#Ошибка удаления новости");
            }
        }

        /// <summary>
        /// This is the only action besides login that skips CheckAccess. Connection settings are
        /// built directly from configuration without the emptiness checks in
        /// GetNewsCommandArguments, so an unconfigured account reaches the adapter, and whatever it
        /// throws is logged and returned as null.
        /// </summary>
        public async Task<object> GetLoginNews()
        {
            try
            {
                var connectionSettings = new ConnectionSettings
                {
                    UserName = CustomSettings<SystemSettings>.Config.DbNewsAccount,
                    Password = CustomSettings<SystemSettings>.Config.DbNewsPassword,
                    DataSourceType = CustomSettings<SystemSettings>.Config.DataSourceType,
                    DataBase = CustomSettings<SystemSettings>.Config.DataBase,
                    Server = CustomSettings<SystemSettings>.Config.Server,
                    UserHostAddress = HttpContext.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpConnectionFeature>()?.RemoteIpAddress.ToString()
                };

                var args = new CommandArguments(connectionSettings, null)
                {
                    LicensingMode = LicensingMode.None,
                    Arguments = new object[] { 1L, null }
                };

                var mgo = new MailGroupOutcome();
                var outcome = await m_mailGroupAdapter.LoadDataAsync(args);
                // The adapter fills the empty MailGroupOutcome from the loaded data; only its
                // Messages list is read afterwards.
                m_mailGroupAdapter.BuildMailGroupOutcome(args, mgo, outcome.Data);

                // Only messages of type Default are kept, newest first; for example, messages
                // dated on the 3rd, 1st and 2nd come out in the order 3rd, 2nd, 1st.
                var list = mgo.Messages.FindAll(msg => msg.Type == MailType.Default).OrderByDescending(m => m.Date);

                return UtilsConvert.ContentResultConvertJsonNs(list);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex.Message);
                return null;
            }
        }

        public async Task<QueryResult> GetErrorInfo(string key, string id, DateTime date)
        {
            try
            {
                await CheckAccess(key);

                // The finder is configured with the date and error id before the search; the found
                // text goes back as the message of a success result.
                var errorText = await new ErrorLogFinder().WithDate(date).WithErrorId(id).TryFindErrorFromLog();
                return new QueryResult(0, errorText);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex.Message);
                return new QueryResult(-1, "#err#Ошибка поиска ошибки");
            }
        }

        /// <summary>
        /// Resolves the data provider for the news connection, opens a connection that the using
        /// block disposes, and calls the scalar function dbo.user_id. The user name is first passed
        /// through StringHelper.ToDBAwareString before it is placed in the SQL text. The scalar is
        /// cast to int. Any exception, including a failed cast, is logged and leaves the result at
        /// -1.
        /// </summary>
        private int GetUserId(CommandArguments args)
        {
            int result = -1;
            try
            {
                var dataProvider = DataProvider.ResolveDataAccess(args);
                DbConnection connection = dataProvider.GetOpenConnection(args);

                using (connection)
                {
                    result = (int)dataProvider.ExecuteScalarFunction(args, connection, $"dbo.user_id({StringHelper.ToDBAwareString(args.ConnectionSettings.UserName)})");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Ошибка при получении UID");
            }

            return result;
        }
    }
}
