using Allabex.Core.Collections;

namespace Allabex.Meta.DomainObjects
{
    /// <summary>
    /// Схема одного столбца (поля) объекта: имя столбца, заголовок, вид элемента и атрибуты.
    /// </summary>
    public class ControlSchema2
    {
        /// <summary>
        /// Имя столбца данных.
        /// </summary>
        public string ColumnName { get; set; }

        /// <summary>
        /// Заголовок столбца.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Вид элемента на клиенте (например "checkbox", "gc_datetime").
        /// </summary>
        public string AspType { get; set; }

        /// <summary>
        /// Вид элемента управления.
        /// </summary>
        public ControlType Type { get; set; }

        /// <summary>
        /// Порядковый номер таблицы данных объекта, к которой относится столбец, с 1.
        /// </summary>
        public int TableOrder { get; set; }

        /// <summary>
        /// Порядок столбца.
        /// </summary>
        public int Order { get; set; }

        /// <summary>
        /// Тип данных столбца (имя типа сервера: integer, numeric, varchar, date...).
        /// </summary>
        public string DataType { get; set; }

        /// <summary>
        /// Столбец виден в списке.
        /// </summary>
        public bool Visible { get; set; } = true;

        /// <summary>
        /// Атрибуты элемента (имя → значение).
        /// </summary>
        public SerializableDictionary<string, string> Attributes { get; set; } = new SerializableDictionary<string, string>();
    }
}
