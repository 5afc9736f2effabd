using Microsoft.Extensions.Configuration;

namespace Allabex.Core.Configuration
{
    /// <summary>
    /// Настройки платформы, созданные из раздела конфигурации при старте приложения.
    /// </summary>
    public static class CustomSettings<TSettings, TSection>
        where TSettings : SystemSettings, new()
        where TSection : PlatformConfigSection
    {
        public static TSettings Config => (TSettings)CustomSettings.Config;

        /// <summary>
        /// Создаёт настройки из раздела SystemSettings корня конфигурации.
        /// </summary>
        public static TSettings Create(TSection section)
        {
            var settings = new TSettings();
            section.Section?.Bind(settings);
            CustomSettings.Config = settings;
            CustomSettings.Section = section;
            return settings;
        }
    }

    /// <summary>
    /// Те же настройки платформы, что и у <see cref="CustomSettings{TSettings, TSection}"/>.
    /// </summary>
    public static class CustomSettings<TSettings>
        where TSettings : SystemSettings
    {
        public static TSettings Config => (TSettings)CustomSettings.Config;
    }

    /// <summary>
    /// Те же настройки платформы, что и у <see cref="CustomSettings{TSettings, TSection}"/>.
    /// </summary>
    public static class CustomSettings
    {
        public static SystemSettings Config { get; internal set; }

        /// <summary>
        /// Источник, из которого созданы настройки (корень конфигурации приложения).
        /// </summary>
        public static PlatformConfigSection Section { get; internal set; }
    }
}
