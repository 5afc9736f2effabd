using System;
using Allabex.Core.Data;

namespace Allabex.Meta.DomainObjects
{
    /// <summary>
    /// Схема списка объекта: столбцы с заголовками и видом элементов.
    /// </summary>
    public class DocumentListSchemaOutcome : IOutcome
    {
        /// <summary>
        /// Код объекта.
        /// </summary>
        public string ObjectCode { get; set; }

        /// <summary>
        /// Наименование объекта.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Время изменения схемы.
        /// </summary>
        public DateTime ModificationTime { get; set; }

        /// <summary>
        /// Схема не изменилась позже времени, которое передал клиент; столбцы тогда не передаются.
        /// </summary>
        public bool IsNotModified { get; set; }

        /// <summary>
        /// Столбцы по имени.
        /// </summary>
        public ControlSchemasDictionary ControlSchemas { get; set; } = new ControlSchemasDictionary();
    }
}
