namespace Allabex.Core.DomainObjects.Settings
{
    /// <summary>
    /// Чьи настройки показывает редактор.
    /// </summary>
    public enum SettingMode
    {
        /// <summary>Настройки пользователя.</summary>
        UserSettings,
        /// <summary>Системные настройки.</summary>
        SystemSettings
    }
}
