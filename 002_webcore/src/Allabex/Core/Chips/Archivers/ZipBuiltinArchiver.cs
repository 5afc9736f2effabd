using System.IO;
using System.IO.Compression;

namespace Allabex.Core.Chips.Archivers
{
    /// <summary>
    /// Упаковка в zip встроенными средствами .NET.
    /// </summary>
    public class ZipBuiltinArchiver
    {
        /// <summary>
        /// Упаковывает папку в архив; существующий архив заменяется.
        /// </summary>
        /// <param name="directory">Папка.</param>
        /// <param name="archivePath">Файл архива.</param>
        /// <param name="includeBaseDirectory">Класть в архив саму папку, а не только её содержимое.</param>
        /// <param name="deleteDirectory">Удалить папку после упаковки.</param>
        public void PackDir(string directory, string archivePath, bool includeBaseDirectory, bool deleteDirectory)
        {
            if (File.Exists(archivePath))
            {
                File.Delete(archivePath);
            }

            ZipFile.CreateFromDirectory(directory, archivePath, CompressionLevel.Optimal, includeBaseDirectory);
            if (deleteDirectory)
            {
                Directory.Delete(directory, true);
            }
        }

        /// <summary>
        /// Распаковывает архив в папку, заменяя файлы с теми же именами.
        /// </summary>
        public void UnPack(string archivePath, string directory)
        {
            ZipFile.ExtractToDirectory(archivePath, directory, true);
        }
    }
}
