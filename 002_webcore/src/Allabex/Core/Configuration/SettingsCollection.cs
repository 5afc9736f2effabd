using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Allabex.Core.Configuration
{
    /// <summary>
    /// Произвольные настройки (раздел SystemSettings:Settings): по отсутствующему ключу возвращается null.
    /// </summary>
    public class SettingsCollection : Dictionary<string, string>
    {
        public SettingsCollection() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public new string this[string key]
        {
            get => key != null && TryGetValue(key, out var value) ? value : null;
            set => base[key] = value;
        }

        /// <summary>
        /// Значение настройки, приведённое к типу <typeparamref name="T"/>, или <paramref name="defaultValue"/>,
        /// если настройки нет.
        /// </summary>
        public T Get<T>(string key, T defaultValue)
        {
            var value = this[key];
            if (string.IsNullOrEmpty(value))
            {
                return defaultValue;
            }

            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return type.IsEnum ? (T)Enum.Parse(type, value, true) : (T)TypeDescriptor.GetConverter(type).ConvertFromInvariantString(value);
        }
    }
}
