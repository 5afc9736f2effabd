using Allabex.Meta.DomainObjects.ObjectAliases;

namespace Allabex.Core.Configuration
{
    /// <summary>
    /// Псевдоним одной таблицы данных объекта.
    /// </summary>
    public class Alias
    {
        /// <summary>
        /// Порядковый номер таблицы в данных объекта, с 1.
        /// </summary>
        public int Order { get; set; }

        /// <summary>
        /// Имя таблицы.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Столбец ссылки строки таблицы.
        /// </summary>
        public string KeyField { get; set; }

        /// <summary>
        /// Связь с родительской таблицей или null.
        /// </summary>
        public ObjectAliasRelation Relation { get; set; }
    }
}
