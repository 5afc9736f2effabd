using System;
using Allabex.Core.Data;

namespace Allabex.Meta.DomainObjects
{
    /// <summary>
    /// Схема формы редактирования объекта: поля всех его таблиц.
    /// </summary>
    public class DocumentEditSchemaOutcome : IOutcome
    {
        /// <summary>
        /// Код объекта.
        /// </summary>
        public string ObjectCode { get; set; }

        /// <summary>
        /// Время изменения схемы.
        /// </summary>
        public DateTime ModificationTime { get; set; }

        /// <summary>
        /// Схема не изменилась позже времени, которое передал клиент.
        /// </summary>
        public bool IsNotModified { get; set; }

        /// <summary>
        /// Поля по имени.
        /// </summary>
        public ControlSchemasDictionary ControlSchemas { get; set; } = new ControlSchemasDictionary();
    }
}
