namespace Allabex.Core.DomainObjects
{
    /// <summary>
    /// Ключ макроса, из которого вызван объект: код макроса и его шаг.
    /// </summary>
    public class MacroKey
    {
        /// <summary>
        /// Код макроса.
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// Шаг макроса.
        /// </summary>
        public string Step { get; set; }
    }
}
