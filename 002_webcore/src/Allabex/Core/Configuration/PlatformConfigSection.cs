using Microsoft.Extensions.Configuration;

namespace Allabex.Core.Configuration
{
    /// <summary>
    /// Источник настроек платформы: корень конфигурации, из раздела которого читаются <see cref="SystemSettings"/>.
    /// </summary>
    public class PlatformConfigSection
    {
        public const string SectionName = "SystemSettings";

        public IConfigurationRoot ConfigurationRoot { get; set; }

        /// <summary>
        /// Раздел конфигурации с настройками платформы.
        /// </summary>
        public IConfigurationSection Section => ConfigurationRoot?.GetSection(SectionName);
    }
}
