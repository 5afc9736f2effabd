using Allabex.Core.Data;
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
        /// Аргументы команд к базе кэша для пользователя (с его режимом лицензирования).
        /// </summary>
        /// <exception cref="SoftException">SqlCache не задан.</exception>
        public static CommandArguments GetCommandArguments(UserSession user, SqlCache cache)
        {
            var settings = GetConnectionSettings() ?? throw new SoftException("База кэша списков не задана: установите SystemSettings:SqlCache.");
            return new CommandArguments(settings, user?.CurrentLicensingMode);
        }
    }
}
