using System.Collections.Generic;
using Allabex.Core.Data;

namespace Allabex.Meta.DomainObjects
{
    /// <summary>
    /// Условия поиска документов в читаемом виде, по строке на условие.
    /// </summary>
    public class DocFilterConditionOutcome : IOutcome
    {
        public List<string> StrList { get; set; } = new List<string>();
    }
}
