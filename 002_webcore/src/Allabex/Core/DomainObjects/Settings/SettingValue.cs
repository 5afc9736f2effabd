namespace Allabex.Core.DomainObjects.Settings
{
    /// <summary>
    /// Значение настройки и её тип данных.
    /// </summary>
    public class SettingValue
    {
        /// <summary>
        /// Тип данных настройки (CHAR, INT, DATETIME, ...).
        /// </summary>
        public string DataType { get; set; }

        /// <summary>
        /// Значение (текст); null — не задано.
        /// </summary>
        public string Value { get; set; }
    }
}
