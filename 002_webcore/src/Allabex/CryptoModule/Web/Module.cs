using System;
using System.IO;
using System.Threading.Tasks;
using Allabex.Core.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace Allabex.CryptoModule.Web
{
    /// <summary>
    /// Раздача клиентского модуля подписи из папки CryptoModule веб-корня: его версия и файлы. Описание модуля —
    /// module.json в этой папке: {"Version": "...", "FileName": "..."}, где FileName — файл установки модуля.
    /// </summary>
    public static class Module
    {
        /// <summary>
        /// Папка модуля в веб-корне.
        /// </summary>
        public const string FOLDER = "CryptoModule";

        /// <summary>
        /// Файл описания модуля.
        /// </summary>
        public const string MANIFEST = "module.json";

        private static string m_folder;

        /// <summary>
        /// Версия модуля, которую раздаёт сервер, и его файл установки.
        /// </summary>
        public class GetVersionResult
        {
            public string Version { get; set; }

            public string FileName { get; set; }

            /// <summary>
            /// Размер файла установки (байт).
            /// </summary>
            public long Size { get; set; }
        }

        /// <summary>
        /// Задаёт веб-корень, в папке <see cref="FOLDER"/> которого лежит модуль.
        /// </summary>
        public static void Init(string physicalPath)
        {
            m_folder = Path.Combine(physicalPath ?? throw new ArgumentNullException(nameof(physicalPath)), FOLDER);
        }

        /// <summary>
        /// Версия модуля; 404, если модуль не выложен.
        /// </summary>
        public static async Task<ActionResult<GetVersionResult>> GetVersion(HttpContext context)
        {
            var manifest = await ReadManifestAsync();
            if (manifest == null)
            {
                return new NotFoundObjectResult("Модуль подписи не выложен на сервере");
            }

            var file = new FileInfo(Path.Combine(m_folder, manifest.FileName ?? string.Empty));
            manifest.Size = file.Exists ? file.Length : 0;
            return manifest;
        }

        /// <summary>
        /// Файл установки модуля; 404, если его нет.
        /// </summary>
        public static async Task<IActionResult> GetFile(HttpContext context)
        {
            var name = (await ReadManifestAsync())?.FileName;
            var path = Path.Combine(m_folder, name ?? string.Empty);
            if (string.IsNullOrEmpty(name) || !File.Exists(path))
            {
                return new NotFoundObjectResult("Файл модуля подписи не найден");
            }

            return new PhysicalFileResult(Path.GetFullPath(path), MimeTypes.GetMimeType2(Path.GetExtension(name)))
            {
                FileDownloadName = name
            };
        }

        private static async Task<GetVersionResult> ReadManifestAsync()
        {
            var path = Path.Combine(m_folder ?? throw new InvalidOperationException("Модуль подписи не инициализирован (Module.Init)."), MANIFEST);
            if (!File.Exists(path))
            {
                return null;
            }

            return JsonConvert.DeserializeObject<GetVersionResult>(await File.ReadAllTextAsync(path));
        }
    }
}
