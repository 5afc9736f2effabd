using System.Collections.Generic;
using Allabex.Core.DomainObjects;

namespace Allabex.Meta.DomainObjects
{
    /// <summary>
    /// Строки списка объекта (первая таблица Data) и описание их столбцов.
    /// </summary>
    public class DocumentListOutcome : SchemableRelationalOutcome
    {
        /// <summary>
        /// Ключ набора строк: набора ссылок, по которому загружен список, или кэша списка.
        /// </summary>
        public string Rid { get; set; }

        /// <summary>
        /// Код объекта списка.
        /// </summary>
        public string ObjectCode { get; set; }

        /// <summary>
        /// Столбцы строк списка.
        /// </summary>
        public List<ColumnSchema> Schema { get; set; }
    }
}
