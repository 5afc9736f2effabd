using Allabex.Core.Logging;

namespace Allabex.MSS.Web.ReportService
{
    /// <summary>
    /// Класс, содержащий все необходимые переменные
    /// </summary>
    public static class Base
    {
        /// <summary>
        /// Все переменные
        /// </summary>
        private static VarsClass _vars;
        /// <summary>
        /// Lazily creates one shared instance; without locking, two first calls at once may each
        /// create one.
        /// </summary>
        public static VarsClass Vars => _vars ?? (_vars = new VarsClass());

        /// <summary>
        /// Константы с настройками
        /// </summary>
        public static class Constants
        {
            /// <summary>
            /// Таймаут для всех запросов (в секундах)
            /// </summary>
            public const int commandTimeout = 3600;
        }

        /// <summary>
        /// Настройки для подключения к базе данных
        /// </summary>
        public static string Server, DataBase, User, Password;
    }
}
