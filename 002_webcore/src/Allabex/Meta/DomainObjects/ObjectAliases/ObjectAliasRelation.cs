namespace Allabex.Meta.DomainObjects.ObjectAliases
{
    /// <summary>
    /// Связь таблицы с родительской: столбец родителя и столбец дочерней таблицы с его значением.
    /// </summary>
    public class ObjectAliasRelation
    {
        /// <summary>
        /// Порядковый номер родительской таблицы, с 1.
        /// </summary>
        public int ParentTableOrder { get; set; }

        public string ParentColumnName { get; set; }

        public string ChildColumnName { get; set; }
    }
}
