using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Allabex.Core.ResourceProvider
{
    /// <summary>
    /// Изображения платформы, встроенные в сборки ресурсами с именами "Allabex.Core.Resources.*".
    /// </summary>
    public static class ResourceProvider
    {
        private const string RESOURCE_PREFIX = "Allabex.Core.Resources.";

        /// <summary>
        /// Соответствие коротких имён изображений именам ресурсов; встроенного файла соответствий
        /// в сборках нет, поэтому оно пусто.
        /// </summary>
        public static StringDictionary GetMapping()
        {
            return new StringDictionary();
        }

        /// <summary>
        /// Встроенные изображения платформы: полное имя ресурса -> сборка.
        /// </summary>
        public static Dictionary<string, Assembly> GetImages()
        {
            var images = new Dictionary<string, Assembly>();
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic))
            {
                foreach (var name in assembly.GetManifestResourceNames().Where(n => n.StartsWith(RESOURCE_PREFIX, StringComparison.Ordinal)))
                {
                    images.TryAdd(name, assembly);
                }
            }

            return images;
        }

        /// <summary>
        /// Загружает изображение по имени ресурса (fullname) или по короткому имени; null, если
        /// ресурса нет.
        /// </summary>
        public static Image LoadImage(string name, bool fullname)
        {
            var images = GetImages();
            var key = fullname ? name : images.Keys.FirstOrDefault(k => k.EndsWith("." + name, StringComparison.OrdinalIgnoreCase));
            if (key == null || !images.TryGetValue(key, out var assembly))
            {
                return null;
            }

            using (var stream = assembly.GetManifestResourceStream(key))
            {
                if (stream == null)
                {
                    return null;
                }

                var memory = new MemoryStream();
                stream.CopyTo(memory);
                memory.Position = 0;
                return Image.FromStream(memory);
            }
        }
    }
}
