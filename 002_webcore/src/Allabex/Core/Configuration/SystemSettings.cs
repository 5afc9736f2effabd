namespace Allabex.Core.Configuration
{
    /// <summary>
    /// Настройки платформы из раздела SystemSettings.
    /// </summary>
    public class SystemSettings : CollectionConfigSection
    {
        /// <summary>
        /// Текущие настройки платформы.
        /// </summary>
        public static SystemSettings Config => CustomSettings.Config;

        /// <summary>
        /// Хранилище сессий: sql, nosql или их список через запятую.
        /// </summary>
        public string SessionStorage { get; set; }

        /// <summary>
        /// Тип и строка подключения nosql-кэша (InMemory, Redis=..., Tarantool=...).
        /// </summary>
        public string NoSqlCache { get; set; }

        /// <summary>
        /// Строка подключения sql-кэша.
        /// </summary>
        public string SqlCache { get; set; }

        /// <summary>
        /// Адрес службы лицензирования.
        /// </summary>
        public string LicensingService { get; set; }

        public bool UseLicensingService { get; set; }

        public string UserName { get; set; }

        public string UserApplicationName { get; set; }

        /// <summary>
        /// Файл уведомлений для страницы входа; %app% заменяется папкой приложения.
        /// </summary>
        public string WarningMessageFile { get; set; }

        /// <summary>
        /// Тип сервера базы данных приложения.
        /// </summary>
        public DataSourceTypes DataSourceType { get; set; }

        /// <summary>
        /// Сервер базы данных приложения.
        /// </summary>
        public string Server { get; set; }

        /// <summary>
        /// База данных приложения.
        /// </summary>
        public string DataBase { get; set; }

        /// <summary>
        /// Разрешённые способы входа.
        /// </summary>
        public AuthorizationType AuthorizationMask { get; set; }

        /// <summary>
        /// Способ входа по умолчанию.
        /// </summary>
        public AuthorizationType AuthorizationType { get; set; }

        /// <summary>
        /// Адрес службы авторизации.
        /// </summary>
        public string AuthorizationService { get; set; }

        /// <summary>
        /// Логин учётной записи, от имени которой выполняется восстановление пароля.
        /// </summary>
        public string AuthorizationAccountLogin { get; set; }

        /// <summary>
        /// Учётная запись базы данных, от имени которой читаются новости экрана входа.
        /// </summary>
        public string DbNewsAccount { get; set; }

        /// <summary>
        /// Пароль учётной записи новостей.
        /// </summary>
        public string DbNewsPassword { get; set; }

        /// <summary>
        /// Пароль учётной записи <see cref="AuthorizationAccountLogin"/> (работа без сессии пользователя).
        /// </summary>
        public string AuthorizationAccountPassword { get; set; }

        /// <summary>
        /// Срок действия закрытого ключа подписи (дней), который проверяет клиент подписи.
        /// </summary>
        public int SecretKeyValidity { get; set; }

        /// <summary>
        /// За сколько дней до конца срока действия сертификата предупреждать пользователя.
        /// </summary>
        public int NumDaysWarnBeforeCertEnd { get; set; }
    }
}
