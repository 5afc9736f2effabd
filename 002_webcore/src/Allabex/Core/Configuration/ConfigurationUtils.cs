using System;
using System.ComponentModel;
using Microsoft.Extensions.Configuration;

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

        /// <summary>
        /// Значение настройки из раздела конфигурации, или <paramref name="defaultValue"/>, если её нет или она пуста.
        /// </summary>
        public static string Get(IConfigurationSection section, string key, string defaultValue)
        {
            var value = section?[key];
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }

        /// <summary>
        /// Значение настройки, приведённое к типу <typeparamref name="T"/> (перечисления — по имени без учёта
        /// регистра), или null, если настройки нет, она пуста или не приводится к типу.
        /// </summary>
        public static T? Get<T>(SettingsCollection settings, string key) where T : struct
        {
            var value = settings?[key];
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            if (typeof(T).IsEnum)
            {
                return Enum.TryParse<T>(value, true, out var enumValue) ? enumValue : (T?)null;
            }

            try
            {
                return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value);
            }
            catch (Exception e) when (e is FormatException || e is NotSupportedException || e.InnerException is FormatException)
            {
                return null;
            }
        }
    }
}
