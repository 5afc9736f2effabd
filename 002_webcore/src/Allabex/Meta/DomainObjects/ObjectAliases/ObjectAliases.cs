using System;
using System.Collections.Generic;
using Allabex.Core.Configuration;

namespace Allabex.Meta.DomainObjects.ObjectAliases
{
    /// <summary>
    /// Псевдонимы таблиц данных объекта.
    /// </summary>
    public class ObjectAliases : List<Alias>
    {
        /// <summary>
        /// Псевдоним по имени (без учёта регистра) или null.
        /// </summary>
        public Alias GetAliasByName(string name)
        {
            return Find(alias => string.Equals(alias.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
