using System.Collections.Generic;

namespace Allabex.Meta.DomainObjects.Settings.UserSettings
{
    /// <summary>
    /// Составные части кода бюджетной классификации (КБК): справочник каждой части и число знаков, до которого
    /// сокращается её наименование (настройка SNAME справочника, читается в память приложения).
    /// </summary>
    public static class KBKObject
    {
        /// <summary>
        /// Часть КБК — код справочника (объекта настроек) этой части.
        /// </summary>
        public static readonly Dictionary<string, string> KBK_SP = new Dictionary<string, string>
        {
            { "GRBS", "DICTIONARY_KBK_GRBS" },
            { "RZPR", "DICTIONARY_KBK_RZPR" },
            { "CSR", "DICTIONARY_KBK_CSR" },
            { "VR", "DICTIONARY_KBK_VR" },
            { "KOSGU", "DICTIONARY_KBK_KOSGU" }
        };

        /// <summary>
        /// Часть КБК — число знаков наименования (пусто, пока не прочитано из настроек).
        /// </summary>
        public static readonly Dictionary<string, string> KBK_NAMES = new Dictionary<string, string>
        {
            { "GRBS", string.Empty },
            { "RZPR", string.Empty },
            { "CSR", string.Empty },
            { "VR", string.Empty },
            { "KOSGU", string.Empty }
        };
    }
}
