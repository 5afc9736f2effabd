using Allabex.Core.Data;
using Microsoft.Extensions.Logging;

namespace Allabex.Core
{
    /// <summary>
    /// Контекст запущенного приложения: номер проекта, версия и режим лицензирования.
    /// </summary>
    public class ApplicationContext
    {
        /// <summary>
        /// Текущий контекст приложения, один на процесс.
        /// </summary>
        public static ApplicationContext Current { get; set; }

        /// <summary>
        /// Папка, из которой загружаются сборки приложения.
        /// </summary>
        public static string ContentRootPath => BaseServiceContext.ContentRootPath ?? System.AppContext.BaseDirectory;

        public ProjectNumbers ProjectNumber { get; set; }

        /// <summary>
        /// Имя файла сборки, версия которой считается версией приложения.
        /// </summary>
        public string VersionFileName { get; set; }

        public LicensingMode LicensingMode { get; set; }

        public string AppName { get; set; }

        public ILogger Logger { get; set; }

        public object ProjectClass { get; set; }

        public bool ProjectClassBuilt => ProjectClass != null;

        public bool IsInsideEnvironment { get; set; }

        /// <summary>
        /// Путь к файлу сборки версии в папке приложения.
        /// </summary>
        public string StartupPath => System.IO.Path.Combine(ContentRootPath, VersionFileName ?? string.Empty);

        public string FileVersion
        {
            get
            {
                var path = StartupPath;
                return System.IO.File.Exists(path) ? System.Diagnostics.FileVersionInfo.GetVersionInfo(path).FileVersion : Utils.VersionUtils.VersionUtils.GetAssemblyFileVersion(System.Reflection.Assembly.GetEntryAssembly());
            }
        }
    }
}
