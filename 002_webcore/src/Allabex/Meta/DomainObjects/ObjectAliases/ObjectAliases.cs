using System;
using System.Collections.Generic;
using Allabex.Core.Configuration;

namespace Allabex.Meta.DomainObjects.ObjectAliases
{
    /// <summary>
    /// Псевдонимы таблиц данных объекта: имя, ключевое поле и связь с родительской таблицей
    /// для каждой таблицы по её порядковому номеру.
    /// </summary>
    public class ObjectAliases
    {
        /// <summary>
        /// Псевдонимы по порядку таблиц.
        /// </summary>
        public List<Alias> Aliases { get; set; } = new List<Alias>();

        /// <summary>
        /// Псевдоним с этим именем (без учёта регистра) или null.
        /// </summary>
        public Alias GetAliasByName(string name)
        {
            return Aliases?.Find(alias => string.Equals(alias.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
