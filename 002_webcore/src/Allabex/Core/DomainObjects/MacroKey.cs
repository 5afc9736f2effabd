namespace Allabex.Core.DomainObjects
{
    /// <summary>
    /// Ключ макроса, из которого вызван объект: код макроса.
    /// </summary>
    public class MacroKey
    {
        /// <summary>
        /// Код макроса.
        /// </summary>
        public string Code { get; set; }
    }
}
