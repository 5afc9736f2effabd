using System;
using Allabex.Core.Collections;
using Allabex.Core.Data;

namespace Allabex.Meta.DomainObjects
{
    /// <summary>
    /// Настройки объекта (документа, справочника): свойства по имени, столбцы ссылки строки,
    /// псевдонимы таблиц данных и метод инициализации редактирования.
    /// </summary>
    public class DocumentSettingsOutcome : IOutcome
    {
        /// <summary>
        /// Время загрузки (изменения) настроек.
        /// </summary>
        public DateTime ModificationTime { get; set; }

        /// <summary>
        /// Настройки не изменились позже времени, которое передал клиент.
        /// </summary>
        public bool IsNotModified { get; set; }

        /// <summary>
        /// Код объекта.
        /// </summary>
        public string ObjectCode { get; set; }

        /// <summary>
        /// Наименование объекта.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Свойства объекта (имя настройки → значение), например OBJECT_INIT_METHOD, SEARCH_FILTER.
        /// </summary>
        public SerializableDictionary<string, string> Properties { get; set; }

        /// <summary>
        /// Столбец ссылки строки объекта.
        /// </summary>
        public string CloseCode { get; set; }

        /// <summary>
        /// Столбец, однозначно определяющий строку, когда ссылка повторяется.
        /// </summary>
        public string CloseCodeUnique { get; set; }

        /// <summary>
        /// Псевдонимы таблиц данных объекта.
        /// </summary>
        public ObjectAliases.ObjectAliases ObjectAliases { get; set; }

        /// <summary>
        /// Метод (список функций) инициализации редактирования реквизитов объекта.
        /// </summary>
        public string ObjectInitEditMethod { get; set; }
    }
}
