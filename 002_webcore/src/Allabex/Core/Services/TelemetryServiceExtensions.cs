using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Allabex.Core.Services
{
    public static class TelemetryServiceExtensions
    {
        /// <summary>
        /// Телеметрия включается настройкой Telemetry:Enabled; возвращает, включена ли она.
        /// Сборщик телеметрии в этой сборке не подключается, поэтому службы не добавляются.
        /// </summary>
        public static bool AddTelemetry(this IServiceCollection services, IConfiguration configuration, string applicationName, string version)
        {
            return configuration.GetValue("Telemetry:Enabled", false);
        }
    }
}
