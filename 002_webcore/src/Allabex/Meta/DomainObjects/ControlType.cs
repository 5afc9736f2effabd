namespace Allabex.Meta.DomainObjects
{
    /// <summary>
    /// Вид элемента управления столбца (поля) в схеме объекта.
    /// </summary>
    public enum ControlType
    {
        /// <summary>
        /// Текстовое поле.
        /// </summary>
        TextBox = 0,

        /// <summary>
        /// Столбец сетки с датой и временем.
        /// </summary>
        GridControlDateTime = 1
    }
}
