using System.Collections.Generic;

namespace Allabex.Core.DomainModels.Dictionary
{
    /// <summary>
    /// Справочники, которые платформа берёт из кода, а не из базы.
    /// </summary>
    public static class LocalDictionaryManager
    {
        public static IList<object> Dictionaries { get; } = new List<object>();
    }
}
