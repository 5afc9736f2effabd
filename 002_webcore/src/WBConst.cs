using System;
using Allabex.Meta.DomainObjects;

namespace web_core
{ 
    public static class WBConst
    {
        //Begin Блок для работы с рест-сервисом для отчетов
        public const string UID = "uid";
        /// <summary>
        /// Parameter names used with the report REST service.
        /// </summary>
        public const string USD = "usd";
        //End 
        public const string LICENCE_FILE_NAME = @"..\Settings/license.dat";
        /// <summary>
        /// These paths are relative and mix both slash kinds; Windows accepts both.
        /// </summary>
        public const string PUBLIC_KEY_FILE_NAME = @"..\Settings/publicxml.key";
        public const string PRIVATE_KEY_FILE_NAME = @"..\Settings\privatexml.key";
        /// <summary>
        /// This is a mutable static field, not a constant, so it can be reassigned at runtime.
        /// </summary>
        public static string COOKIE_NAME = "userSettings";

        /// <summary> "rn"</summary>
        public const string RN = AdapterConstants.RN;
        /// <summary>
        /// Vendor contact details shown to users.
        /// </summary>
        public const string AUTHOR = "ООО \"Пример\"";
        public const string AUTHOR_HTTP = "www.vendor.example";
        public const string AUTHOR_FTP = "http://www.vendor.example";
        public const string AUTHOR_EMAIL = "budget@vendor.example";
        public const string AUTHOR_TELEPHONE = "(000) 00-00-00 (многоканальный)";
        /// <summary> Пустая строка при печати </summary>
        public const string SEPARATE_EMPTY_LINE = "<br>";
        /// <summary> Права доступа </summary>
        [Flags]
        public enum ACCESS
        {
            /// <summary> Отсутствие прав </summary>
            NONE = 0,
            /// <summary> Чтение </summary>
            READ = 1,
            /// <summary> Обавление </summary>
            ADD = 2,
            /// <summary> Изменение </summary>
            CHANGE = 4,
            /// <summary> Удаление </summary>
            DELETE = 8,
            /// <summary> Печать </summary>
            PRINT = 16,
            /// <summary> Настройка </summary>
            NASTR = 32
        }
    }
}
