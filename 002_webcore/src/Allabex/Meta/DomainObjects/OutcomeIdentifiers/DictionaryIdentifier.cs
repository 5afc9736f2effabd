using Allabex.Core.DomainObjects;
using Allabex.Meta.DomainObjects.OutcomeFilters;

namespace Allabex.Meta.DomainObjects.OutcomeIdentifiers
{
    /// <summary>
    /// Идентификатор справочника.
    /// </summary>
    public class DictionaryIdentifier : DocumentListIdentifier
    {
        public DictionaryIdentifier()
        {
            FilterData = new DictionaryFilterData();
        }

        /// <summary>
        /// Справочник с кодом <paramref name="objectCode"/>, вызванный из макроса <paramref name="macroKey"/>.
        /// </summary>
        public DictionaryIdentifier(string objectCode, MacroKey macroKey)
            : this()
        {
            ObjectCode = objectCode;
            MacroKey = macroKey;
        }

        /// <summary>
        /// Макрос, из которого вызван справочник, или null.
        /// </summary>
        public MacroKey MacroKey { get; set; }
    }
}
