using System;
using System.Globalization;
using System.Threading.Tasks;
using Allabex.Core.Configuration;
using Allabex.Core.Data;
using Allabex.Core.DomainObjects.Abstract.Adapters;
using Allabex.Core.Exceptions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace web_core
{
    /// <summary>
    /// Сессия пользователя веб-клиента: подключение к базе данных, права, сведения о входе.
    /// Хранится в <see cref="IUserSessionStorage"/> под идентификатором клиента (clientId).
    /// </summary>
    /// <remarks>
    /// Each lookup (<see cref="GetCurrentUserAsync"/>) gives the caller its own copy of the stored
    /// session, so changes made while serving one request (a switched data source, the licensing
    /// mode) reach the storage only through <see cref="Save"/> and the methods that save.
    /// </remarks>
    public class UserSession
    {
        /// <summary>
        /// За сколько минут до истечения токена доступа клиенту предлагается его обновить.
        /// </summary>
        private const int ACCESS_TOKEN_REFRESH_MINUTES = 5;

        private static Func<Type, IAdapter> m_adapterFactory;

        private IUserSessionStorage m_storage;

        /// <summary>
        /// Сессия без хранилища: её нельзя сохранить (например, для запросов, которым сессия не нужна).
        /// </summary>
        public UserSession()
        {
        }

        /// <summary>
        /// Новая сессия, которая сохраняется в указанное хранилище.
        /// </summary>
        public UserSession(IUserSessionStorage storage)
        {
            m_storage = storage;
        }

        #region Static

        /// <summary>
        /// Задаёт фабрику адаптеров, через которую работает <see cref="GetAdapter{T}"/>
        /// (при старте приложения: разрешение типа из контейнера).
        /// </summary>
        public static void RegisterAdapterFactory(Func<Type, IAdapter> adapterFactory)
        {
            m_adapterFactory = adapterFactory;
        }

        /// <summary>
        /// Сессия клиента из хранилища.
        /// </summary>
        /// <param name="clientId">Идентификатор клиента.</param>
        /// <param name="storage">Хранилище сессий.</param>
        /// <param name="onlyAuthorized">true — вернуть сессию, только если вход в ней завершён
        /// (<see cref="Authorized"/>); false — вернуть любую сохранённую сессию (для её восстановления).</param>
        /// <param name="logger">Журнал.</param>
        /// <returns>Копия сохранённой сессии, или null: нет клиента, хранилища или сессии, либо
        /// сессия не авторизована при <paramref name="onlyAuthorized"/>.</returns>
        public static async Task<UserSession> GetCurrentUserAsync(string clientId, IUserSessionStorage storage, bool onlyAuthorized = true, ILogger logger = null)
        {
            if (string.IsNullOrEmpty(clientId) || storage == null)
            {
                return null;
            }

            var stored = await storage.GetAsync(clientId).ConfigureAwait(false);
            if (stored == null)
            {
                logger?.LogDebug("Сессия пользователя не найдена");
                return null;
            }

            if (onlyAuthorized && !stored.Authorized)
            {
                logger?.LogDebug("Сессия пользователя {UserName} не авторизована", stored.Name);
                return null;
            }

            var user = stored.Copy();
            user.m_storage = storage;
            user.ClientId = clientId;
            // The licensing mode holds for one request only: each lookup starts from the
            // application's mode.
            user.CurrentLicensingMode = null;
            return user;
        }

        #endregion

        #region Адаптеры

        /// <summary>
        /// Адаптер из фабрики, заданной <see cref="RegisterAdapterFactory"/>.
        /// </summary>
        public T GetAdapter<T>() where T : IAdapter
        {
            var factory = m_adapterFactory;
            if (factory == null)
            {
                throw new InvalidOperationException("Фабрика адаптеров не задана (UserSession.RegisterAdapterFactory).");
            }

            return (T)factory(typeof(T));
        }

        #endregion

        #region Пользователь

        /// <summary>
        /// Идентификатор клиента, под которым сессия хранится.
        /// </summary>
        public string ClientId { get; private set; }

        /// <summary>
        /// Идентификатор пользователя в базе данных.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Имя (логин) пользователя.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Пароль, с которым пользователь вошёл.
        /// </summary>
        public string Password { get; private set; }

        /// <summary>
        /// Имя пользователя в сервисе авторизации.
        /// </summary>
        public string AuthSvcName { get; set; }

        /// <summary>
        /// Способ, которым пользователь вошёл.
        /// </summary>
        public AuthorizationType AuthorizationType { get; private set; }

        /// <summary>
        /// Вход завершён: сессия авторизована.
        /// </summary>
        public bool Authorized { get; set; }

        /// <summary>
        /// То же, что <see cref="Authorized"/>.
        /// </summary>
        public bool IsAuthorized => Authorized;

        /// <summary>
        /// Пользователь — администратор комплекса.
        /// </summary>
        public bool IsAdmin { get; set; }

        /// <summary>
        /// Пользователь — главный администратор (видит параметры других пользователей).
        /// </summary>
        public bool IsGeneralAdmin { get; set; }

        /// <summary>
        /// Пользователь — системный администратор базы данных.
        /// </summary>
        public bool IsSysAdmin => ConnectionSettings?.UserIsSysAdmin == true;

        /// <summary>
        /// Бросает <see cref="SoftException"/>, если пользователь не системный администратор.
        /// </summary>
        public void CheckIsSysAdmin()
        {
            if (!IsSysAdmin)
            {
                throw new SoftException("Доступ запрещен: операция доступна только системному администратору.");
            }
        }

        /// <summary>
        /// Язык пользователя (имя культуры, например "ru-RU").
        /// </summary>
        public string CultureName { get; set; }

        /// <summary>
        /// Публичный адрес сервера приложения, как его видит клиент; оканчивается на "/".
        /// </summary>
        public string RealServerAddress { get; private set; }

        /// <summary>
        /// Комплекс, в который вошёл пользователь.
        /// </summary>
        public ProjectClassInfo ProjectClass { get; set; }

        /// <summary>
        /// Время входа, зарегистрированного в базе данных; <see cref="DateTime.MinValue"/> — вход ещё не зарегистрирован.
        /// </summary>
        public DateTime UserLastEntry { get; set; }

        /// <summary>
        /// Идентификатор клиентского приложения, который подключения сессии передают серверу базы
        /// данных (по нему трассировка SQL отбирает запросы клиента).
        /// </summary>
        public string ClientAppId { get; private set; }

        #endregion

        #region Источник данных

        /// <summary>
        /// Источник данных, через который выполняются запросы.
        /// </summary>
        public DataSource DataSource { get; set; }

        /// <summary>
        /// Источник данных, открытый при входе.
        /// </summary>
        public DataSource MainDataSource { get; private set; }

        /// <summary>
        /// Параметры подключения текущего источника данных.
        /// </summary>
        public ConnectionSettings ConnectionSettings => DataSource?.Connection;

        /// <summary>
        /// База данных текущего источника.
        /// </summary>
        public string DataBase => ConnectionSettings?.DataBase;

        /// <summary>
        /// Сервер текущего источника.
        /// </summary>
        public string SqlServer => ConnectionSettings?.Server;

        /// <summary>
        /// Версия базы данных.
        /// </summary>
        public string DBVersion { get; set; }

        /// <summary>
        /// Версия рабочего места.
        /// </summary>
        public string WBVersion { get; set; }

        /// <summary>
        /// Режим лицензирования запросов сессии; null — режим приложения.
        /// Действует в пределах одного запроса: каждое получение сессии его сбрасывает.
        /// </summary>
        public LicensingMode? CurrentLicensingMode { get; set; }

        /// <summary>
        /// Режим трассировки SQL для подключения к кэшу данных.
        /// </summary>
        public object DataCacheSniffMode { get; set; }

        #endregion

        #region Отметки времени

        /// <summary>
        /// Время последней проверки лицензии.
        /// </summary>
        public DateTime LastCheckLicense { get; private set; }

        /// <summary>
        /// Время (UTC), до которого действует токен доступа; <see cref="DateTime.MinValue"/> — токена нет.
        /// </summary>
        public DateTime AccessTokenValidTo { get; private set; }

        /// <summary>
        /// Запоминает время последней проверки лицензии и сохраняет сессию.
        /// </summary>
        public async Task SetLastCheckLicense(DateTime time)
        {
            LastCheckLicense = time;
            await Save(false).ConfigureAwait(false);
        }

        /// <summary>
        /// Запоминает срок действия токена доступа.
        /// </summary>
        /// <param name="validTo">Срок действия токена.</param>
        /// <param name="save">Сохранить сессию.</param>
        public async Task SetAccessTokenValidTo(DateTime validTo, bool save)
        {
            AccessTokenValidTo = validTo.Kind == DateTimeKind.Local ? validTo.ToUniversalTime() : validTo;
            if (save)
            {
                await Save().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Токен доступа истёк или истечёт в ближайшие минуты, и клиенту пора его обновить.
        /// Без токена — false.
        /// </summary>
        public bool NeedUpdateAccessToken()
        {
            return AccessTokenValidTo != DateTime.MinValue
                   && DateTime.UtcNow.AddMinutes(ACCESS_TOKEN_REFRESH_MINUTES) > AccessTokenValidTo;
        }

        #endregion

        #region Вход

        /// <summary>
        /// Заполняет сессию для входа пользователя: подключение к базе данных, адрес сервера,
        /// язык. Вход завершает LoginManager, который и делает сессию авторизованной.
        /// </summary>
        /// <param name="context">Запрос, в котором выполняется вход.</param>
        /// <param name="clientId">Идентификатор клиента.</param>
        /// <param name="userName">Имя пользователя.</param>
        /// <param name="password">Пароль (null — без пароля).</param>
        /// <param name="dataSourceType">Тип сервера базы данных.</param>
        /// <param name="server">Сервер базы данных.</param>
        /// <param name="dataBase">База данных.</param>
        /// <param name="realServerAddress">Публичный адрес сервера приложения, как его видит клиент;
        /// пустой — адрес из запроса.</param>
        /// <param name="authorizationType">Способ входа пользователя.</param>
        /// <param name="connectionAuthorizationType">Способ подключения к базе данных: пароль
        /// пользователя передаётся в подключение, только если среди флагов есть
        /// <see cref="AuthorizationType.UserPassword"/>.</param>
        /// <param name="logger">Журнал.</param>
        /// <param name="masterDatabase">Главная база данных пользователя филиала.</param>
        /// <param name="save">Сохранить сессию.</param>
        /// <param name="clientAppId">Идентификатор клиентского приложения для подключений; null — новый.</param>
        public async Task InitConnectionSetting(HttpContext context, string clientId, string userName, string password,
            DataSourceTypes dataSourceType, string server, string dataBase, string realServerAddress,
            AuthorizationType authorizationType, AuthorizationType connectionAuthorizationType, ILogger logger,
            string masterDatabase = null, bool save = true, string clientAppId = null)
        {
            if (string.IsNullOrEmpty(clientId))
            {
                throw new SoftException("Не указан идентификатор клиента.");
            }

            if (string.IsNullOrEmpty(userName))
            {
                throw new SoftException("Не указано имя пользователя.");
            }

            if (string.IsNullOrEmpty(dataBase))
            {
                throw new SoftException("Не указана база данных.");
            }

            ClientId = clientId;
            Name = userName;
            Password = password;
            AuthorizationType = authorizationType;
            // A new connection needs a new login before the session is authorized again.
            Authorized = false;
            ClientAppId = string.IsNullOrEmpty(clientAppId) ? Guid.NewGuid().ToString("N") : clientAppId;
            RealServerAddress = ResolveRealServerAddress(context, realServerAddress);
            CultureName = CultureInfo.CurrentUICulture.Name;

            var remoteIp = context?.Connection.RemoteIpAddress;
            if (remoteIp != null && remoteIp.IsIPv4MappedToIPv6)
            {
                // An IPv4 client reached over a dual-stack socket is compared as IPv4.
                remoteIp = remoteIp.MapToIPv4();
            }

            var settings = new ConnectionSettings
            {
                UserName = userName,
                Password = connectionAuthorizationType.HasFlag(AuthorizationType.UserPassword) ? password : null,
                DataSourceType = dataSourceType,
                Server = server,
                DataBase = dataBase,
                UserHostAddress = remoteIp?.ToString(),
                MasterDatabase = masterDatabase,
                ClientAppId = ClientAppId
            };
            MainDataSource = new DataSource(settings);
            DataSource = MainDataSource;

            logger?.LogDebug("Сессия пользователя {UserName}: {DataSourceType} {Server}/{DataBase}", userName, dataSourceType, server, dataBase);

            if (save)
            {
                await Save().ConfigureAwait(false);
            }
        }

        #endregion

        #region Сохранение

        /// <summary>
        /// Сохраняет сессию в хранилище под её идентификатором клиента.
        /// </summary>
        /// <param name="throwIfNotSaved">true — бросить исключение, если у сессии нет хранилища
        /// или клиента; false — тогда ничего не делать.</param>
        public async Task Save(bool throwIfNotSaved = true)
        {
            if (m_storage == null || string.IsNullOrEmpty(ClientId))
            {
                if (throwIfNotSaved)
                {
                    throw new InvalidOperationException("Сессия не связана с хранилищем сессий и клиентом, сохранить её нельзя.");
                }

                return;
            }

            await m_storage.PutOrUpdateAsync(ClientId, Copy()).ConfigureAwait(false);
        }

        /// <summary>
        /// A copy whose data sources are copies too, with the same ids (TaskWrapper tells the main
        /// source from others by id), so changing one session's connection leaves the other's alone.
        /// </summary>
        private UserSession Copy()
        {
            var copy = (UserSession)MemberwiseClone();
            copy.MainDataSource = CopyDataSource(MainDataSource);
            copy.DataSource = ReferenceEquals(DataSource, MainDataSource) ? copy.MainDataSource : CopyDataSource(DataSource);
            return copy;
        }

        private static DataSource CopyDataSource(DataSource dataSource)
        {
            return dataSource == null ? null : new DataSource(dataSource) { Id = dataSource.Id };
        }

        private static string ResolveRealServerAddress(HttpContext context, string realServerAddress)
        {
            var address = realServerAddress;
            if (string.IsNullOrEmpty(address))
            {
                if (context == null)
                {
                    return null;
                }

                var request = context.Request;
                address = request.Scheme + "://" + request.Host + request.PathBase;
            }

            return address.EndsWith("/", StringComparison.Ordinal) ? address : address + "/";
        }

        #endregion

        /// <summary>
        /// Комплекс (проект), в который вошёл пользователь.
        /// </summary>
        public class ProjectClassInfo
        {
            /// <summary>
            /// Идентификатор комплекса.
            /// </summary>
            public int ComplexId { get; set; }

            /// <summary>
            /// Наименование комплекса.
            /// </summary>
            public string Name { get; set; }
        }
    }
}
