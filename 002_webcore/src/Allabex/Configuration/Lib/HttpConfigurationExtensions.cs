using Microsoft.Extensions.Configuration;

namespace Allabex.Configuration.Lib
{
    public static class HttpConfigurationExtensions
    {
        /// <summary>
        /// Источник настроек службы конфигурации. Служба конфигурации в этой сборке не подключается,
        /// поэтому настройки берутся только из файлов, окружения и командной строки.
        /// </summary>
        public static IConfigurationBuilder AddHttpConfiguration(this IConfigurationBuilder builder)
        {
            return builder;
        }
    }
}
