using Allabex.Core.Data;
using Allabex.Core.Data.SqlTrace;
using Allabex.Core.Exceptions;
using Allabex.Meta.Service.ListCache.Models;

namespace web_core
{
    /// <summary>
    /// Подключение к базе кэша списков (настройка SystemSettings:SqlCache).
    /// </summary>
    public static class SqlCacheManager
    {
        /// <summary>
        /// Параметры подключения к базе кэша или null, если SqlCache не задан.
        /// </summary>
        public static ConnectionSettings GetConnectionSettings()
        {
            return ListCacheModel.GetCacheConnectionSettings();
        }

        /// <summary>
        /// Аргументы команд к базе кэша для пользователя (с его режимом лицензирования и режимом
        /// трассировки SQL кэша).
        /// </summary>
        /// <exception cref="SoftException">SqlCache не задан.</exception>
        public static CommandArguments GetCommandArguments(UserSession user, SqlCache cache)
        {
            var settings = GetConnectionSettings() ?? throw new SoftException("База кэша списков не задана: установите SystemSettings:SqlCache.");
            // While the SQL trace of the data cache runs for the session (SQLTraceController.InitCacheTrace), its
            // queries to the cache carry its client application id and the trace's mode, so the trace sees them.
            if (user?.DataCacheSniffMode is SqlSniffMode sniffMode)
            {
                settings.ClientAppId = user.ClientAppId;
                settings.SniffMode = sniffMode;
            }
            return new CommandArguments(settings, user?.CurrentLicensingMode);
        }
    }
}
