using Microsoft.Extensions.Configuration;

namespace Allabex.Core.Registrations
{
    /// <summary>
    /// Журналирование менеджеров кэша.
    /// </summary>
    public enum CacheManagerLogging
    {
        None,
        Errors,
        All
    }

    /// <summary>
    /// Параметры регистрации сборок платформы в контейнере.
    /// </summary>
    public class RegistrationContext
    {
        public string LicenseServiceAddress { get; set; }

        /// <summary>
        /// Регулярное выражение для имён сборок, типы которых регистрируются.
        /// </summary>
        public string AssemblyPattern { get; set; }

        /// <summary>
        /// Папка, из которой загружаются сборки.
        /// </summary>
        public string AssemblyDirectoryPath { get; set; }

        public bool UseTelemetry { get; set; }

        public IConfiguration Configuration { get; set; }

        public CacheManagerLogging CacheManagerLogging { get; set; }
    }
}
