namespace Allabex.Core
{
    /// <summary>
    /// Пути приложения, которые задаются при старте узла.
    /// </summary>
    public static class BaseServiceContext
    {
        /// <summary>
        /// Корневая папка содержимого (папка приложения).
        /// </summary>
        public static string ContentRootPath { get; set; }

        /// <summary>
        /// Корневая папка статических файлов (wwwroot), от неё строятся пути PathProvider.
        /// </summary>
        public static string WebRootPath { get; set; }
    }
}
