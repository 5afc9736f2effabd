using Allabex.Core.DomainObjects.Settings;

namespace Allabex.Core.DomainObjects.OutcomeIdentifiers
{
    /// <summary>
    /// Настройки какого объекта и какого пользователя загрузить в редактор.
    /// </summary>
    public class ObjSettingsIdentifier
    {
        public string ObjCode { get; set; }

        public SettingMode Mode { get; set; }

        /// <summary>С полным описанием настроек.</summary>
        public bool Full { get; set; }

        /// <summary>Пользователь.</summary>
        public int User { get; set; }
    }
}
