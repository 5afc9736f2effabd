using System.IO;

namespace Allabex.Core.IO
{
    /// <summary>
    /// Операции с файлами.
    /// </summary>
    public static class IOHelper
    {
        /// <summary>
        /// Удаляет файлы папки по маске (папки остаются); отсутствующая папка пропускается.
        /// </summary>
        /// <param name="directory">Папка.</param>
        /// <param name="searchPattern">Маска имён файлов, например "*".</param>
        /// <param name="recursive">Удалять и файлы вложенных папок.</param>
        public static void RemoveFiles(string directory, string searchPattern, bool recursive)
        {
            if (!Directory.Exists(directory))
            {
                return;
            }

            foreach (var file in Directory.GetFiles(directory, searchPattern, recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
            {
                File.Delete(file);
            }
        }
    }
}
