namespace Allabex.Core.DomainObjects.Settings
{
    /// <summary>
    /// Настройка объекта в редакторе настроек: описание и значение для пользователя.
    /// </summary>
    public class ObjProperty
    {
        /// <summary>Код объекта (OBJ_CODE).</summary>
        public string ObjCode { get; set; }

        /// <summary>Код настройки (SNAME).</summary>
        public string Code { get; set; }

        public string Name { get; set; }

        /// <summary>Тип данных: CHAR, INT, NUMERIC, DATETIME, BOOL, CASE, REFER, DIRPATH.</summary>
        public string DataType { get; set; }

        /// <summary>Справочник настройки-ссылки.</summary>
        public string DictCode { get; set; }

        /// <summary>Варианты настройки-перечня ("#a#b#c").</summary>
        public string CaseValues { get; set; }

        /// <summary>Группа в дереве редактора.</summary>
        public string Group { get; set; }

        public string Value { get; set; }

        /// <summary>Значение задано для самого пользователя (а не унаследовано от группы или системы).</summary>
        public bool IsOwn { get; set; }
    }
}
