using System.IO;
using System.IO.Compression;

namespace Allabex.Core.Chips.Archivers
{
    /// <summary>
    /// ZIP-архивы средствами .NET (System.IO.Compression).
    /// </summary>
    public class ZipBuiltinArchiver
    {
        /// <summary>
        /// Упаковывает содержимое папки в архив (существующий архив заменяется).
        /// </summary>
        /// <param name="sourceDirectory">Папка, содержимое которой упаковывается.</param>
        /// <param name="zipFile">Файл архива.</param>
        /// <param name="includeBaseDirectory">Класть в архив саму папку, а не только её содержимое.</param>
        /// <param name="fastest">Сжимать быстрее, но слабее.</param>
        public void PackDir(string sourceDirectory, string zipFile, bool includeBaseDirectory, bool fastest)
        {
            if (File.Exists(zipFile))
            {
                File.Delete(zipFile);
            }

            ZipFile.CreateFromDirectory(sourceDirectory, zipFile,
                fastest ? CompressionLevel.Fastest : CompressionLevel.Optimal, includeBaseDirectory);
        }

        /// <summary>
        /// Распаковывает архив в папку, заменяя файлы с теми же именами.
        /// </summary>
        public void UnPack(string zipFile, string targetDirectory)
        {
            ZipFile.ExtractToDirectory(zipFile, targetDirectory, true);
        }
    }
}
