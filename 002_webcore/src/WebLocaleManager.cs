using Microsoft.Extensions.Configuration;

using Microsoft.Extensions.DependencyInjection;

using Allabex.Core.Configuration;
using Allabex.Core.Localization;

namespace web_core
{
    /// <summary>
    /// Клас-наследник для <see cref="LocaleManager"/> для ASP.NET приложений.
    /// </summary>
    public class WebLocaleManager : LocaleManager
    {
        /// <summary>
        /// Получить локаль из конфигурации приложения.
        /// </summary>
        /// <returns></returns>
        public static string GetAppConfigLocaleSetting()
        {
            // Reads the locale through Startup.Configuration, so this works only after that
            // configuration is built; an absent section or key yields an empty string.
            IConfigurationSection systemSettingsSection = Startup.Configuration.GetSection("SystemSettings");
            return ConfigurationUtils.Get(systemSettingsSection, "AppLocale", string.Empty);
        }
    }
}
