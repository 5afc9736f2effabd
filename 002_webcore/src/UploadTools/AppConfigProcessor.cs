using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Allabex.Core;
using Allabex.Core.Configuration;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UploadTools
{
    /// <summary>
    /// Настройки приложения для конфигуратора: чтение раздела SystemSettings и запись изменённых
    /// значений в файл adminsettings.json папки приложения. Этот файл подключён к конфигурации с
    /// перечитыванием при изменении, поэтому записанное значение перекрывает appsettings.json.
    /// </summary>
    public class AppConfigProcessor
    {
        /// <summary>
        /// Файл настроек, который пишет конфигуратор (в папке приложения).
        /// </summary>
        public const string ADMIN_SETTINGS_FILE = "adminsettings.json";

        /// <summary>
        /// Полный путь к файлу настроек конфигуратора.
        /// </summary>
        public static string AdminSettingsPath => Path.Combine(BaseServiceContext.ContentRootPath ?? AppContext.BaseDirectory, ADMIN_SETTINGS_FILE);

        /// <summary>
        /// Настройки раздела SystemSettings, у которых есть значение (и во вложенных разделах,
        /// например Settings), в действующей конфигурации приложения.
        /// </summary>
        public IEnumerable<IConfigurationSection> GetWebConfigInfo()
        {
            var section = CustomSettings.Section?.Section;
            if (section == null)
            {
                return Enumerable.Empty<IConfigurationSection>();
            }

            var result = new List<IConfigurationSection>();
            AddValues(section, result);
            return result;
        }

        /// <summary>
        /// Записывает значения в файл настроек конфигуратора. Ключ — путь настройки внутри раздела
        /// SystemSettings, уровни разделены двоеточием ("DBNewsAccount", "Settings:AdminCPAllowedIP").
        /// Остальное содержимое файла сохраняется.
        /// </summary>
        /// <exception cref="UnauthorizedAccessException">Файл недоступен для записи.</exception>
        public void SaveWebConfig(Dictionary<string, string> data)
        {
            if (data == null || data.Count == 0)
            {
                return;
            }

            var path = AdminSettingsPath;
            var root = File.Exists(path) ? JObject.Parse(File.ReadAllText(path, Encoding.UTF8)) : new JObject();
            foreach (var pair in data)
            {
                var node = root;
                var keys = (PlatformConfigSection.SectionName + ConfigurationPath.KeyDelimiter + pair.Key).Split(ConfigurationPath.KeyDelimiter);
                for (var i = 0; i < keys.Length - 1; i++)
                {
                    if (!(node[keys[i]] is JObject child))
                    {
                        child = new JObject();
                        node[keys[i]] = child;
                    }

                    node = child;
                }

                node[keys[keys.Length - 1]] = pair.Value;
            }

            File.WriteAllText(path, root.ToString(Formatting.Indented), Encoding.UTF8);
        }

        private static void AddValues(IConfigurationSection section, List<IConfigurationSection> result)
        {
            foreach (var child in section.GetChildren())
            {
                if (child.Value != null)
                {
                    result.Add(child);
                }
                else
                {
                    AddValues(child, result);
                }
            }
        }
    }
}
