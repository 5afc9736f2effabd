using System.Collections.Generic;
using Allabex.Core.DomainObjects.OutcomeIdentifiers;

namespace Allabex.Meta.DomainObjects.OutcomeIdentifiers
{
    /// <summary>
    /// Идентификатор аналитических признаков документов объекта.
    /// </summary>
    public class AnalyticSignsIdentifier : IOutcomeIdentifier
    {
        /// <summary>
        /// Код объекта.
        /// </summary>
        public string ObjectCode { get; set; }

        /// <summary>
        /// Ссылки документов.
        /// </summary>
        public List<string> Links { get; set; }
    }
}
