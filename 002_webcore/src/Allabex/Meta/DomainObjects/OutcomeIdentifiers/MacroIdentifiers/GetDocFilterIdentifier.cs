using System.Collections.Generic;

namespace Allabex.Meta.DomainObjects.OutcomeIdentifiers.MacroIdentifiers
{
    /// <summary>
    /// Идентификатор поиска документов объекта по условиям на поля его списка.
    /// </summary>
    public class GetDocFilterIdentifier : DocumentListIdentifier
    {
        /// <summary>
        /// Условия поиска.
        /// </summary>
        public List<DocFilterCondition> Conditions { get; set; }

        /// <summary>
        /// Как соединяются условия: "and" (по умолчанию) или "or".
        /// </summary>
        public string Union { get; set; }
    }

    /// <summary>
    /// Условие на поле: поле, операция (=, &lt;&gt;, &gt;, &gt;=, &lt;, &lt;=, like) и значение.
    /// </summary>
    public class DocFilterCondition
    {
        public string Column { get; set; }

        public string Operation { get; set; }

        public string Value { get; set; }
    }
}
