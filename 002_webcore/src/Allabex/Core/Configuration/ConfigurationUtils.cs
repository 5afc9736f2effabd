namespace Allabex.Core.Configuration
{
    /// <summary>
    /// Чтение произвольных настроек.
    /// </summary>
    public static class ConfigurationUtils
    {
        /// <summary>
        /// Значение настройки, приведённое к типу <typeparamref name="T"/>, или
        /// <paramref name="defaultValue"/>, если настроек или значения нет.
        /// </summary>
        public static T Get<T>(SettingsCollection settings, string key, T defaultValue = default)
        {
            return settings == null ? defaultValue : settings.Get(key, defaultValue);
        }
    }
}
